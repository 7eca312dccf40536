// Stand-in for the GustUI library, which can't be had here: trait and size helpers on elements.
using GustUI.Elements;
using GustUI.Traits;
using GustUI.TraitValues;

namespace GustUI.Extensions;

/// <summary>Helpers on <see cref="Element"/>.</summary>
public static class ElementExtensions
{
    /// <summary>The element's size (measured when it has no SizeTrait, as a text does).</summary>
    public static TVVector GetSize(this Element element) => new TVVector(element.ActualSize);

    /// <summary>Sets a trait's value without naming its value type; <paramref name="source"/> names the caller in the error a wrong type gives.</summary>
    public static void Set<TTrait>(this Element element, object value, string source = null) where TTrait : new()
    {
        if (element.ElementTrait<TTrait>() is not IUntypedTrait trait)
            throw new ArgumentException(typeof(TTrait).Name + " is not a trait");
        trait.SetObject(value, source);
    }
}
