// Stand-in for KeypadWindow, an outside WPF window: the constructor, ShowDialog and Result that the
// plug-in calls. It reads the typed amount from standard input. The plug-in only reaches it through
// WPF's dispatcher, which does not run here.
using System;

namespace iikoWindowExtension
{
    public class KeypadWindow
    {
        private readonly string title;

        public KeypadWindow(string title, bool isPassword, int maxLength) => this.title = title;

        public string Result { get; private set; }

        public bool? ShowDialog()
        {
            Console.WriteLine($"[KEYPAD] {title}");
            Result = Console.In.ReadLine();
            return Result != null;
        }
    }
}
