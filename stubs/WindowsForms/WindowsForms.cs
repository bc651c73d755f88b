// Stand-in for Windows Forms, which .NET has only on Windows: just the types and members that
// Program.cs and BandejaService.cs name, so the program builds elsewhere. The program reaches
// them only on Windows (its calls are guarded by OperatingSystem.IsWindows()), where the real
// Windows Forms is built in instead.
namespace System.Windows.Forms
{
    public enum MessageBoxButtons { OK }
    public enum MessageBoxIcon { Information }
    public enum MouseButtons { None, Left, Right }

    public static class MessageBox
    {
        public static void Show(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon) =>
            Console.Error.WriteLine(caption + ": " + text);
    }

    public static class Application
    {
        public static void Run() => Thread.Sleep(Timeout.Infinite);
    }

    public class Control
    {
        public bool IsHandleCreated { get; private set; }
        public void CreateControl() => IsHandleCreated = true;
        public void BeginInvoke(Action action) => action();
    }

    public class MouseEventArgs(MouseButtons button) : EventArgs
    {
        public MouseButtons Button { get; } = button;
    }

    public class ToolStripItemCollection : List<string>
    {
        public void Add(string text, object? image, EventHandler onClick) => Add(text);
    }

    public class ContextMenuStrip
    {
        public ToolStripItemCollection Items { get; } = [];
    }

    public class NotifyIcon
    {
        public System.Drawing.Icon? Icon { get; set; }
        public string Text { get; set; } = "";
        public ContextMenuStrip? ContextMenuStrip { get; set; }
        public bool Visible { get; set; }
        public event EventHandler<MouseEventArgs>? MouseClick;
    }
}

namespace System.Drawing
{
    public class Icon(string path)
    {
        public string Path { get; } = path;
    }

    public static class SystemIcons
    {
        public static Icon Application { get; } = new("");
    }
}
