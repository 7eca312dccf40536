using GustUI.Models;

namespace RalriTor;

/// <summary>A view that supplies the menu bar of the window hosting it.</summary>
public interface IViewMenuContext
{
    /// <summary>The view's menu-bar sections.</summary>
    List<MenuItemModel> MenuSections();
}
