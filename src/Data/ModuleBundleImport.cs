/*
 * Imports a module bundle: ModuleBundle.Read parses the bytes, then Seed saves the bundle's
 * images, panel layout, presets and module definitions into the local libraries and builds a
 * one-line summary for the user. Read returns a Result that carries either the definition and
 * summary or a failure. A parse failure gives no content, while an exception during storing
 * returns the parsed content alongside the error. Items saved before such an exception remain in
 * their libraries.
 */
using System.Collections.Generic;

namespace RalriTor.Data;

public static class ModuleBundleImport
{
     public static Result Read(byte[] bytes)
    {
        var (content, failure) = Selbevex.Core.ModuleBundle.Read(bytes);
        // A null content that comes with no failure still gets a generic message, so Error is set
        // on every failing path.
        if (content == null) return new Result(null, failure ?? new Selbevex.Core.ModuleBundle.Failure("That module could not be imported."), "", null);

        try
        {
            return new Result(content.Definition, null, Seed(content), content);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[module-bundle] import failed: " + ex);
            return new Result(null, new Selbevex.Core.ModuleBundle.Failure("Could not store the module: " + ex.Message), "", content);
        }
    }

    public sealed record Result(
        Selbevex.Core.ModuleDefinition? Definition,
        Selbevex.Core.ModuleBundle.Failure? Error,
        string Summary,
        Selbevex.Core.ModuleBundleContent? Content);

    private static bool ImportedByAuthor(Guid moduleId)
    {
        try
        {
            // Any exception from the grant lookup counts as not the author, so this check alone
            // never makes an import fail.
            return InstalledModules.Current.IsAuthorOf(moduleId);
        }
        catch (Exception ex)
        {
            Console.WriteLine("[module-bundle] could not check the author grant: " + ex.Message);
            return false;
        }
    }

    private static string Seed(Selbevex.Core.ModuleBundleContent content)
    {
        var images = 0;
        foreach (var image in content.Images)
        {
            // Images that are empty or over `ImageAssetLibrary.MaxBytes` are skipped, with a log line, and are
            // left out of the summary count.
            if (image.Bytes.Length == 0 || image.Bytes.Length > ImageAssetLibrary.MaxBytes)
            {
                Console.WriteLine($"[module-bundle] image \"{image.Name}\" is {image.Bytes.Length} bytes; the library's limit is {ImageAssetLibrary.MaxBytes} — left out");
                continue;
            }
            ImageAssetLibrary.Save(
                new ImageAssetLibrary.ImageAsset
                {
                    Id = image.Id,
                    Name = image.Name,
                    Data = Convert.ToBase64String(image.Bytes),
                });
            images++;
        }

        if (content.Layout != null)
        {
            // UserEdited is overwritten from the author check before saving, so any value the
            // bundle carried is not kept.
            content.Layout.UserEdited = ImportedByAuthor(content.Definition.Id);
            ModuleUiLibrary.Save(content.Layout);
        }

        foreach (var preset in content.Presets) PresetLibrary.Save(preset);

        // The top definition comes first, followed by every nested one, and the whole set is saved
        // under the top definition.
        var everything = new List<Selbevex.Core.ModuleDefinition>(content.Nested.Count + 1) { content.Definition };
        everything.AddRange(content.Nested);
        ModuleLibrary.SaveToLibrary(content.Definition, everything);

        var extras = new List<string>();
        // Only non-empty parts are listed, with singular or plural wording; the image count covers
        // only images that were actually saved.
        if (content.Nested.Count > 0)
            extras.Add(content.Nested.Count + (content.Nested.Count == 1 ? " nested module" : " nested modules"));
        if (content.Layout != null) extras.Add("a panel");
        if (content.Presets.Count > 0)
            extras.Add(content.Presets.Count + (content.Presets.Count == 1 ? " preset" : " presets"));
        if (images > 0) extras.Add(images + (images == 1 ? " image" : " images"));

        var name = string.IsNullOrWhiteSpace(content.Definition.Name) ? "(unnamed)" : content.Definition.Name;
        // For a module "Pad" with 2 presets and 1 saved image this gives: Imported "Pad" (2
        // presets, 1 image) — Add > My modules.
        return "Imported \"" + name + "\"" + (extras.Count == 0 ? "" : " (" + string.Join(", ", extras) + ")")
            + " — Add > My modules";
    }
}
