using System.Collections.Generic;
using System.Linq;
using GustUI;
using GustUI.Models;
using RalriTor.Data;
using Selbevex.Core;

namespace RalriTor
{
    /// <summary>The panel menu's module and preset-pack items: My Modules, bundle export, grouped presets and pack export.</summary>
    public partial class ModuleUiView
    {
        /// <summary>Save to My Modules, or Remove from My Modules when the device's definition is there.</summary>
        private MenuItemModel LibraryMenuItem()
        {
            var definition = ModuleLibrary.SourceDefinitionOf(device, song);
            bool saved = definition != null && ModuleLibrary.InLibrary(definition.Id);
            return new MenuItemModel
            {
                Text = saved ? "Remove from My Modules" : "Save to My Modules",
                Icon = UIFont.Icon(saved ? UIFont.Symbol.Delete : UIFont.Symbol.SaveDisk),
                Enabled = definition != null && ModuleGate.For(device).CanOpenGraph,
                Action = _ =>
                {
                    if (saved) ModuleLibrary.RemoveFromLibrary(definition.Id);
                    else ModuleLibrary.SaveToLibrary(definition, song.ModuleDefinitions, song);
                    StatusBar.ShowTransient(saved ? $"Removed \"{definition.Name}\" from My Modules" : $"Saved \"{definition.Name}\" to My Modules");
                    RefreshMenu();
                },
            };
        }

        /// <summary>Export module...: the device's definition as a bundle file.</summary>
        private MenuItemModel ExportMenuItem()
        {
            var definition = ModuleLibrary.SourceDefinitionOf(device, song);
            return new MenuItemModel
            {
                Text = "Export module...", Icon = UIFont.Icon(UIFont.Symbol.SaveDisk),
                Enabled = definition != null && ModuleGate.For(device).CanOpenGraph,
                Action = _ =>
                {
                    var result = ModuleBundleExport.Write(definition, song, ModuleBundleExport.MaxVoicesFor(definition, song));
                    SaveOrRefuse(result.Error?.Message, result.FileName, result.Bytes);
                },
            };
        }

        /// <summary>The device's presets grouped by owner: the user's own in the menu, each installed pack's in its submenu.</summary>
        private List<MenuItemModel> PresetMenuItems()
        {
            var items = new List<MenuItemModel>();
            string target = PresetMath.ResolveTargetTypeId(device);
            foreach (var group in PresetPackLibrary.Grouped(PresetLibrary.PresetsFor(target).ToList(), target, device, song))
            {
                var rows = group.Presets.Select(preset => new MenuItemModel
                {
                    Text = string.IsNullOrWhiteSpace(preset.Name) ? "(unnamed)" : preset.Name,
                    Action = _ => ApplyPresetFromMenu(preset),
                }).ToList();
                if (group.Flc == null) items.AddRange(rows);
                else items.Add(new MenuItemModel { Text = group.Name, SubItems = rows });
            }
            return items;
        }

        /// <summary>Export preset pack...: the user's own presets for the device as a pack file.</summary>
        private MenuItemModel ExportPresetPackItem() => new()
        {
            Text = "Export preset pack...", Icon = UIFont.Icon(UIFont.Symbol.SaveDisk),
            Action = _ =>
            {
                var target = PresetPackExport.TargetFor(device, song);
                var own = PresetPackLibrary.Grouped(PresetLibrary.PresetsFor(target.TypeId).ToList(), target.TypeId, device, song).Find(g => g.Flc == null);
                var result = PresetPackExport.Write(own?.Presets ?? new(), target, target.Display + " presets", "");
                SaveOrRefuse(result.Error?.Message, result.FileName, result.Bytes);
            },
        };

        /// <summary>Shows <paramref name="refusal"/>, or saves the bytes where the user chooses.</summary>
        private static void SaveOrRefuse(string refusal, string fileName, byte[] bytes)
        {
            if (refusal != null)
            {
                StatusBar.ShowTransient(refusal);
                return;
            }
            var outcome = SaveFilePicker.Save(fileName, bytes);
            if (outcome.Failed) StatusBar.ShowTransient($"Could not save \"{fileName}\": {outcome.Error}");
            else if (outcome.Path != null) StatusBar.ShowTransient("Saved " + outcome.Path);
        }
    }
}
