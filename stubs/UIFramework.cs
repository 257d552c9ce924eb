// Stand-in for the in-game settings UI library (UIFramework, .Models, .UiExtensions): the models a mod
// registers, which the host's menu reads and edits through TryApply.
using System;
using System.Collections.Generic;
using MelonLoader;
using UIFramework.Models;
using UIFramework.UiExtensions;

namespace UIFramework
{
    public static class UI
    {
        public static readonly List<MelonModel> Registered = new();

        public static MelonModel RegisterMelon(MelonBase melon)
        {
            var model = new MelonModel(melon);
            Registered.Add(model);
            return model;
        }
    }
}

namespace UIFramework.Models
{
    public abstract class ModModelBase
    {
        public readonly List<CategoryModelBase> Categories = new();
        // The host's menu reads the models each time it shows them, so there is nothing to redraw.
        public void RequestUpdateUI() { }
    }

    public sealed class MelonModel : ModModelBase
    {
        internal MelonModel(MelonBase melon) => Melon = melon;
        public MelonBase Melon { get; }
        public void AddModelCategory(params CategoryModelBase[] categories) => Categories.AddRange(categories);
    }

    public abstract class CategoryModelBase
    {
        protected CategoryModelBase(ModModelBase parentMod) => ParentMod = parentMod;
        public ModModelBase ParentMod { get; }
        public readonly List<DataEntryModelBase> Entries = new();
        public void AddEntry(params DataEntryModelBase[] entries) => Entries.AddRange(entries);
    }

    public class EmptyCategory : CategoryModelBase
    {
        public EmptyCategory(string identifier, string displayName, ModModelBase parentMod) : base(parentMod)
        {
            Identifier = identifier;
            DisplayName = displayName;
        }

        public string Identifier { get; }
        public string DisplayName { get; }
    }

    public abstract class DataEntryModelBase
    {
        protected DataEntryModelBase(CategoryModelBase category) => Category = category;
        public CategoryModelBase Category { get; }
        public abstract string Identifier { get; }
        public abstract string DisplayName { get; }
        public abstract string Description { get; }
        public abstract object ModelBoxedValue { get; protected set; }
        public abstract IUiExtension UiExtension { get; }

        /// <summary>A user's edit: sets the value, tells the entry's notifier and asks for a redraw.</summary>
        public virtual bool TryApply(object value)
        {
            ModelBoxedValue = value;
            (UiExtension as IUserEditedNotifier)?.OnUserEdit?.Invoke(value);
            Category.ParentMod.RequestUpdateUI();
            return true;
        }
    }
}

namespace UIFramework.UiExtensions
{
    public interface IUiExtension { }

    public interface IButtonDescriptor : IUiExtension
    {
        string ButtonText { get; }
        string DisplayName { get; }
        string Description { get; }
        Action Handler { get; set; }
    }

    public class DefaultValidator { }

    public interface IUserEditedNotifier : IUiExtension
    {
        Action<object> OnUserEdit { get; set; }
    }

    public class UserEditNotifier : DefaultValidator, IUserEditedNotifier
    {
        public Action<object> OnUserEdit { get; set; }
    }

    public class DynamicDropdownDescriptor : DefaultValidator, IUiExtension
    {
        private List<DropdownItem> items = new();
        public void SetDropdownItems(List<DropdownItem> dropdownItems) => items = dropdownItems;
        public List<DropdownItem> GetDropdownItems() => items;
    }

    public sealed class DropdownItem
    {
        public DropdownItem(string displayName, object value)
        {
            DisplayName = displayName;
            Value = value;
        }

        public string DisplayName { get; }
        public object Value { get; }
    }
}
