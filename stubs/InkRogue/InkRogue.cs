// Stand-in for the Godot export InkRogue.exe: a plain window titled InkRogue that stays open until closed.
using System;
using System.Windows.Forms;

static class InkRogue
{
    [STAThread]
    static void Main()
    {
        Application.Run(new Form { Text = "InkRogue" });
    }
}
