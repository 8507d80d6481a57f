/*
 * Lists this plug-in's visible commands in a modal Eto dialog and runs the one the user
 * double-clicks. RunCommand gathers names from CorgiPlugin, keeps those passing IsUserFacing, and
 * binds them to a list box. The double-click handler only records the name and closes the dialog.
 * The command is started once ShowModal has returned. The ScriptRunner style lets it start another
 * command through RunScript.
 */
using System;
using System.Linq;
using Eto.Drawing;
using Eto.Forms;
using Rhino;
using Rhino.Commands;
using Rhino.UI;

namespace Corgi
{
    [Rhino.Commands.CommandStyle(Style.ScriptRunner)]
    public class CorgiCommands : Rhino.Commands.Command
    {
        public CorgiCommands()
        {
            Instance = this;
        }

        public static CorgiCommands Instance { get; private set; }

        public override string EnglishName => "CorgiCommands";

        protected override Rhino.Commands.Result RunCommand(Rhino.RhinoDoc doc, Rhino.Commands.RunMode mode)
        {
            // If the plug-in instance is not available, the list is empty and the header reads "0
            // Corgi commands". This command is not hidden, so it appears in its own list. Names
            // are de-duplicated and sorted without regard to case.
            var commands = CorgiPlugin.Instance?.GetCommands() ?? Array.Empty<Rhino.Commands.Command>();
            var names = commands
                .Where(command => IsUserFacing(command))
                .Select(command => command.EnglishName)
                .Where(name => !string.IsNullOrWhiteSpace(name))
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                .ToArray();

            var dialog = new Dialog
            {
                Title = "Corgi Commands",
                ClientSize = new Size(440, 650),
                Resizable = true,
                Maximizable = false,
                Minimizable = false,
                ShowInTaskbar = false
            };

            var commandList = new ListBox
            {
                DataStore = names
            };

            // Set by the double-click handler and read after ShowModal returns. It stays null when
            // the dialog is closed with the button or Escape, and then nothing runs.
            string commandToRun = null;
            commandList.MouseDoubleClick += (sender, args) =>
            {
                if (commandList.SelectedValue is string name)
                {
                    commandToRun = name;
                    dialog.Close();
                }
            };

            var closeButton = new Button { Text = "Close" };
            closeButton.Click += (sender, args) => dialog.Close();
            dialog.AbortButton = closeButton;

            var layout = new DynamicLayout
            {
                Padding = new Padding(12),
                DefaultSpacing = new Size(8, 8)
            };
            layout.AddRow(new Label { Text = $"{names.Length} Corgi commands", Font = SystemFonts.Bold() });
            layout.AddRow(new Label { Text = "Double-click a command to run it." });
            layout.Add(commandList, yscale: true);
            layout.AddRow(null, closeButton);

            dialog.Content = layout;
            dialog.UseRhinoStyle();
            dialog.ShowModal(RhinoEtoApp.MainWindow);

            // The command is started only after the modal dialog is gone, so it does not run
            // underneath it. The "_" prefix makes Rhino read the English name whatever the
            // interface language is.
            if (!string.IsNullOrWhiteSpace(commandToRun))
            {
                Rhino.RhinoApp.RunScript("_" + commandToRun, true);
            }

            // Reports success whether or not a command was picked.
            return Rhino.Commands.Result.Success;
        }

        private static bool IsUserFacing(Rhino.Commands.Command command)
        {
            // Style flags from every CommandStyle attribute, inherited ones included, are combined
            // with OR. A command with no attribute yields Style.None and counts as user-facing.
            var style = command.GetType()
                .GetCustomAttributes(typeof(Rhino.Commands.CommandStyleAttribute), true)
                .OfType<Rhino.Commands.CommandStyleAttribute>()
                .Aggregate(Rhino.Commands.Style.None, (current, attribute) => current | attribute.Styles);

            return (style & Rhino.Commands.Style.Hidden) == Rhino.Commands.Style.None;
        }
    }
}
