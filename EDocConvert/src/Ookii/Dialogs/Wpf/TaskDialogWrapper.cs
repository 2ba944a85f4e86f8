/*
 * Wraps the library's task dialog so it opens centred on its owner window, and turns message boxes
 * and yes/no prompts into single calls. The static helpers build a dialog from button definitions,
 * show it, and dispose of it when the call ends.
 */
using Ookii.Dialogs.Wpf;
using System;
using System.Collections.Generic;
using System.Linq;
using System.ComponentModel;
using System.Text;
using System.Windows;

namespace Ookii.Dialogs.Wpf
{
    [DesignerCategory(@"Code")]
    public class TaskDialogWrapper : TaskDialog
    {
        public TaskDialogWrapper() : base()
        {
            this.CenterParent = true;
        }

        public TaskDialogWrapper(string content, string windowTitle, IEnumerable<TaskDialogButton> buttons)
            : this()
        {
            this.WindowTitle = windowTitle;
            this.Content = content;

            foreach (var buttonDef in buttons)
            {
                this.Buttons.Add(buttonDef);
            }
        }

        /// <summary>
        /// Maps the clicked button back to its position in Buttons; Array.IndexOf yields -1 when
        /// the result is not one of them.
        /// </summary>
        public int ShowDialogAsIndex(Window window)
        {
            var result = this.ShowDialog(window);
            return Array.IndexOf(this.Buttons.ToArray(), result);
        }

        public static void ShowMessageBox(Window window, string content, string windowTitle, TaskDialogIcon? icon = null, Exception exception = null)
        {
            // When content is empty and an exception is given, the exception's own message is used
            // as the content.
            if (string.IsNullOrEmpty(content) && exception != null)
            {
                content = exception.Message;
            }

            using var dialog = new TaskDialogWrapper(
                content,
                windowTitle,
                new[] { new TaskDialogButton(ButtonType.Ok) }
            );
            if (icon != null)
            {
                dialog.MainIcon = icon.Value;
            }
            if (exception != null)
            {
                var sb = new StringBuilder();
                // Walks the inner-exception chain from the outermost exception inward, and every
                // line after the first starts with " at ". For example: "[System.IO.IOException]
                // ..." then " at [System.UnauthorizedAccessException] ...".
                for (; exception != null; exception = exception.InnerException)
                {
                    var sep = (sb.Length > 0) ? " at " : string.Empty;
                    sb.AppendLine($"{sep}[{exception.GetType()}] {exception.Message}");
                }
                dialog.ExpandFooterArea = true;
                dialog.ExpandedInformation = sb.ToString();
            }
            dialog.ShowDialog(window);
        }

        public static bool ShowQuestion(Window window, string content, string windowTitle, int? defaultIndex = null)
        {
            // Yes is index 0 and No is index 1, so a defaultIndex of 0 or 1 marks that button as
            // the default; null or any other value marks neither.
            using var dialog = new TaskDialogWrapper(content, windowTitle, new[]
                {
                    new TaskDialogButton(ButtonType.Yes) { Default = defaultIndex == 0 },
                    new TaskDialogButton(ButtonType.No) { Default = defaultIndex == 1 }
                }
            );
            // Only Yes returns true; No or any other outcome gives false.
            return (dialog.ShowDialogAsIndex(window) == 0);
        }
    }
}
