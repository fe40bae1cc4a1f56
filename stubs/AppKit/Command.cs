// Stand-in for the maker's application framework TELTATRO.AppKit (outside code that cannot be had):
// commands, their menu and tool-strip items, and their routing through Editor.OnCommand (Windows Forms).
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TELTATRO.AppKit
{
    /// <summary>Marks a command of the File group.</summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class FileCommandGroupAttribute : Attribute { }

    /// <summary>A command: its texts and image, shown as menu and tool-strip items of an editor.</summary>
    public class Command
    {
        public virtual string MenuTitle { get { return GetType().Name; } }

        public virtual string ToolTipText { get { return MenuTitle.Replace("&", string.Empty); } }

        public virtual Image Image { get { return null; } }

        public virtual ToolStripItemDisplayStyle DisplayStyle { get { return ToolStripItemDisplayStyle.ImageAndText; } }

        /// <summary>The image "resources:&lt;name&gt;.png" (see ApplicationResources); null when missing.</summary>
        public Image LoadImage(Type resourceAnchor, string name) { return ApplicationResources.GetImage(name); }

        public void AddTo(Editor editor, ToolStrip strip)
        {
            ToolStripButton item = new ToolStripButton(MenuTitle, Image);
            item.DisplayStyle = Image == null ? ToolStripItemDisplayStyle.Text : DisplayStyle;
            strip.Items.Add(Bind(editor, item));
        }

        public void AddTo(Editor editor, ToolStripMenuItem menu)
        {
            menu.DropDownItems.Add(Bind(editor, new ToolStripMenuItem(MenuTitle, Image)));
        }

        public static void AddSeparatorTo(ToolStripMenuItem menu) { menu.DropDownItems.Add(new ToolStripSeparator()); }

        private ToolStripItem Bind(Editor editor, ToolStripItem item)
        {
            item.ToolTipText = ToolTipText;
            item.Tag = this;
            item.Click += delegate { CommandRouter.TryInvoke(editor, item, this); };
            editor.CommandItems.Add(item);
            return item;
        }
    }

    public class FileSaveCommand : Command
    {
        public override string MenuTitle { get { return "&Save"; } }
    }

    public class FileExitCommand : Command
    {
        public override string MenuTitle { get { return "E&xit"; } }
    }

    /// <summary>A command on its way through Editor.OnCommand: first asked whether it is enabled (InUpdate), then run.</summary>
    public class CommandContext
    {
        internal CommandContext(Command command, bool inUpdate)
        {
            Command = command;
            InUpdate = inUpdate;
            Enabled = true;
        }

        public Command Command { get; private set; }

        public bool InUpdate { get; private set; }

        public bool Enabled { get; set; }

        public bool Aborted { get; set; }
    }

    public static class CommandRouter
    {
        /// <summary>
        /// Runs the command on the editor if the editor handles it and it is enabled; false otherwise, if aborted or if it
        /// failed (the failure is reported to the user).
        /// </summary>
        public static bool TryInvoke(Editor target, object sender, Command command)
        {
            try
            {
                if (!IsEnabled(target, command))
                {
                    return false;
                }
                CommandContext cc = new CommandContext(command, false);
                target.OnCommand(cc);
                return !cc.Aborted;
            }
            catch (Exception ex)
            {
                target.UA.ReportException(string.Format("{0}: {1}", command.MenuTitle.Replace("&", string.Empty), ex.Message));
                return false;
            }
        }

        internal static bool IsEnabled(Editor target, Command command)
        {
            CommandContext cc = new CommandContext(command, true);
            return target.OnCommand(cc) && cc.Enabled;
        }
    }
}
