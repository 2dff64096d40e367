/*
 * Creates an Inventor button definition in the application's control definitions, applies icons
 * from an embedded resource when one is named, and subscribes the given execute handler. Icons
 * load at 16 and 32 pixels through IconHelper, and any icon failure leaves the button without
 * icons instead of failing its creation.
 */
using Inventor;
using GalnoNia.Core;
using GalnoNia.Utils;
using stdole;

namespace GalnoNia.Ribbon
{
    [System.Runtime.Versioning.SupportedOSPlatform("windows")]
    public static class ButtonFactory
    {
        public static ButtonDefinition Create(
            string displayName,
            string internalName,
            string description,
            string tooltip,
            string addInId,
            ButtonDefinitionSink_OnExecuteEventHandler onExecute,
            string? iconResourceName = null)
        {
            ButtonDefinition button = AddInContext.App.CommandManager.ControlDefinitions.AddButtonDefinition(
                displayName,
                internalName,
                CommandTypesEnum.kEditMaskCmdType,
                addInId,
                description,
                tooltip);

            ApplyIcons(button, iconResourceName);
            // RibbonManager stores this same handler reference so that its Cleanup can detach it
            // later.
            button.OnExecute += onExecute;

            return button;
        }

        private static void ApplyIcons(ButtonDefinition button, string? iconResourceName)
        {
            // A null or blank resource name means the button is created with no icons at all.
            if (string.IsNullOrWhiteSpace(iconResourceName))
            {
                return;
            }

            try
            {
                IPictureDisp standardIcon = IconHelper.LoadPictureDisp(iconResourceName, 16);
                IPictureDisp largeIcon = IconHelper.LoadPictureDisp(iconResourceName, 32);

                // LoadPictureDisp returns null when it fails, so each size is applied on its own;
                // for example, the 16-pixel icon can be set while the 32-pixel one is not.
                if (standardIcon != null)
                {
                    button.StandardIcon = standardIcon;
                }

                if (largeIcon != null)
                {
                    button.LargeIcon = largeIcon;
                }
            }
            catch
            {
                // Icons are cosmetic; ignore failures.
            }
        }
    }
}
