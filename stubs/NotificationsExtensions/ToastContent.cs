// Stand-in for the NotificationsExtensions library (toast content builder): builds the toast XML
// (the ToastGeneric schema) from the parts the app sets.
using System;
using System.Collections.Generic;
using System.Xml.Linq;

namespace NotificationsExtensions
{
    /// <summary>
    /// A line of text in a binding.
    /// </summary>
    public sealed class AdaptiveText : Toasts.IToastBindingGenericChild
    {
        public string Text { get; set; }

        public XElement ToElement()
        {
            return new XElement("text", Text);
        }
    }
}

namespace NotificationsExtensions.Toasts
{
    public interface IToastBindingGenericChild
    {
        XElement ToElement();
    }

    public interface IToastActions
    {
        XElement ToElement();
    }

    public interface IToastButton
    {
        XElement ToElement();
    }

    public enum ToastGenericAppLogoCrop
    {
        Default,
        None,
        Circle,
    }

    /// <summary>
    /// The whole toast; GetContent gives its XML text.
    /// </summary>
    public sealed class ToastContent
    {
        public string Launch { get; set; }

        public ToastVisual Visual { get; set; }

        public IToastActions Actions { get; set; }

        public string GetContent()
        {
            return new XElement("toast", Attribute("launch", Launch), Visual?.ToElement(), Actions?.ToElement()).ToString(SaveOptions.DisableFormatting);
        }

        internal static XAttribute Attribute(string name, string value)
        {
            return value == null ? null : new XAttribute(name, value);
        }
    }

    public sealed class ToastVisual
    {
        public ToastBindingGeneric BindingGeneric { get; set; }

        internal XElement ToElement()
        {
            return new XElement("visual", BindingGeneric?.ToElement());
        }
    }

    public sealed class ToastBindingGeneric
    {
        public IList<IToastBindingGenericChild> Children { get; } = new List<IToastBindingGenericChild>();

        public ToastGenericAppLogo AppLogoOverride { get; set; }

        internal XElement ToElement()
        {
            var binding = new XElement("binding", new XAttribute("template", "ToastGeneric"));
            foreach (var child in Children)
            {
                binding.Add(child.ToElement());
            }
            binding.Add(AppLogoOverride?.ToElement());
            return binding;
        }
    }

    public sealed class ToastGenericAppLogo
    {
        private string source;

        /// <summary>
        /// Refuses null, as the library does.
        /// </summary>
        public string Source
        {
            get { return source; }
            set { source = value ?? throw new ArgumentNullException(nameof(value)); }
        }

        public ToastGenericAppLogoCrop HintCrop { get; set; }

        internal XElement ToElement()
        {
            return new XElement("image", new XAttribute("placement", "appLogoOverride"), ToastContent.Attribute("src", Source),
                HintCrop == ToastGenericAppLogoCrop.Default ? null : new XAttribute("hint-crop", HintCrop.ToString().ToLowerInvariant()));
        }
    }

    public sealed class ToastActionsCustom : IToastActions
    {
        public IList<IToastButton> Buttons { get; } = new List<IToastButton>();

        public XElement ToElement()
        {
            var actions = new XElement("actions");
            foreach (var button in Buttons)
            {
                actions.Add(button.ToElement());
            }
            return actions;
        }
    }

    /// <summary>
    /// A button that activates the app with its arguments.
    /// </summary>
    public sealed class ToastButton : IToastButton
    {
        /// <summary>
        /// This stub accepts null content or arguments and writes them as empty attributes, unlike
        /// the library, whose constructor throws ArgumentNullException for either.
        /// </summary>
        public ToastButton(string content, string arguments)
        {
            Content = content;
            Arguments = arguments;
        }

        public string Content { get; }

        public string Arguments { get; }

        public XElement ToElement()
        {
            return new XElement("action", new XAttribute("content", Content ?? string.Empty), new XAttribute("arguments", Arguments ?? string.Empty));
        }
    }

    /// <summary>
    /// A button the system handles by dismissing the toast.
    /// </summary>
    public sealed class ToastButtonDismiss : IToastButton
    {
        public ToastButtonDismiss(string customContent)
        {
            CustomContent = customContent;
        }

        public string CustomContent { get; }

        public XElement ToElement()
        {
            return new XElement("action", new XAttribute("content", CustomContent ?? string.Empty), new XAttribute("arguments", "dismiss"),
                new XAttribute("activationType", "system"));
        }
    }
}
