using FenroMex;
using System;
using System.Windows.Forms;

namespace ExampleHost
{
    /// <summary>
    /// The host's part only: a window holding the viewer control, which is handed the path or URL
    /// given on the command line. Commands from the document go to the console, the mouse position
    /// in the page to the window's title.
    /// </summary>
    static class Program
    {
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Form form = new Form();
            form.Text = "EvveDex";
            form.Size = new System.Drawing.Size(1000, 750);
            EvveDexVWControl viewer = new EvveDexVWControl();
            viewer.Dock = DockStyle.Fill;
            viewer.OnCommand += command => Console.WriteLine(command);
            viewer.OnStatus += status => form.Text = "EvveDex " + status;
            form.Controls.Add(viewer);
            if (args.Length > 0)
                form.Shown += (s, e) => viewer.Open(args[0]);
            Application.Run(form);
        }
    }
}
