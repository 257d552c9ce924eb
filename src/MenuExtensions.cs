/*
 * Model types for UIFramework menus. MenuEntry is a data entry whose id, title, description and UI
 * extension are fixed at construction, while its boxed value can be replaced through Set.
 * ActionDescriptor describes a button with text and an Action handler.
 */
using System;
using UIFramework.Models;
using UIFramework.UiExtensions;

namespace GymMaps;

public sealed class MenuEntry : DataEntryModelBase
{
    private readonly string id;
    private readonly string title;
    private readonly string description;
    private readonly IUiExtension extension;

    public MenuEntry(
        CategoryModelBase category, string id, string title, string description,
        object value, IUiExtension extension) : base(category)
    {
        this.id = id;
        this.title = title;
        this.description = description;
        ModelBoxedValue = value;
        this.extension = extension;
    }

    public override string Identifier => id;
    public override string DisplayName => title;
    public override string Description => description;
    /// <summary>
    /// With a protected setter, outside code changes the value only through Set.
    /// </summary>
    public override object ModelBoxedValue { get; protected set; }
    public override IUiExtension UiExtension => extension;

    public void Set(object value)
    {
        ModelBoxedValue = value;
    }
}

public sealed class ActionDescriptor : DefaultValidator, IButtonDescriptor
{
    public string DisplayName { get; set; } = "";
    public string Description { get; set; } = "";
    public string ButtonText { get; set; }
    public Action Handler { get; set; }
}
