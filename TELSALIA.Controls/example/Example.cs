// The controls library in a few lines: a RichTextBlock and the HUD on a page of the phone stand-in.
using System;
using System.Threading;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using TELSALIA.Controls;

static class Example
{
    static void Main()
    {
        var hidden = new ManualResetEventSlim();
        Deployment.Current.Dispatcher.BeginInvoke(() => // controls live on the UI thread
        {
            var page = new Grid();
            new Application().RootVisual = page;

            var text = new RichTextBlock { Text = "<b>bold</b> and <i>italic</i> :)" };
            page.Children.Add(text);
            foreach (Run run in ((TextBlock)text.Content).Inlines)
                Console.WriteLine("run \"" + run.Text + "\" " + run.FontWeight + " " + run.FontStyle);

            HUD.Default.Text = "Hello from the HUD";
            HUD.Default.Type = HUDTypes.Check;
            HUD.Default.Show(() => { Console.WriteLine("HUD hidden by itself, callback ran"); hidden.Set(); });
            Console.WriteLine("HUD shown: " + ((HUD.Default.Parent as Popup)?.IsOpen == true) + ", \"" + HUD.Default.Text + "\", " + HUD.Default.Type);
        });
        hidden.Wait(TimeSpan.FromSeconds(10));
    }
}
