/*
 * Works out where each named HUD panel sits by default and keeps panels on screen. Default places
 * a panel by its key against the screen edges or against the player and buff panel bottoms. It
 * then passes the point through Clamp, so a panel that fits always stays fully visible.
 */
using System;
using System.Drawing;

namespace Client.Scenes.Views;

public static class ClassicHudLayout
{
    /// <summary>
    /// The upper bound is floored at 0, so a panel larger than the screen is pinned to the
    /// top-left. For example, with a screen 800 wide and a panel 1000 wide, X clamps to 0.
    /// </summary>
    public static Point Clamp(Point p, Size window, Size screen) => new(Math.Clamp(p.X, 0, Math.Max(0, screen.Width - window.Width)), Math.Clamp(p.Y, 0, Math.Max(0, screen.Height - window.Height)));
    public static Point Default(string key, Size screen, Size size, int playerBottom = 150, int buffBottom = 205)
    {
        // Unknown keys, and any coordinate a case leaves alone, keep the 12,12 top-left margin.
        int x = 12, y = 12;
        switch (key)
        {
            case "buffs": y = playerBottom + 6; break;
            case "debuffs": y = buffBottom + 6; break;
            case "group": y = 300; break;
            case "map": x = screen.Width - size.Width - 12; break;
            case "objectives": x = screen.Width - size.Width - 12; y = 225; break;
            case "skills": x = (screen.Width - size.Width) / 2; y = screen.Height - size.Height - 26; break;
            // Screens narrower than 1300 lift the belt 100 pixels above the bottom instead of 26.
            // For example, a 1280x720 screen with a 200x40 belt gives y = 720-40-100 = 580.
            case "belt": x = screen.Width - size.Width - 12; y = screen.Height - size.Height - (screen.Width < 1300 ? 100 : 26); break;
            case "items2": x = screen.Width - size.Width - 12; y = screen.Height - size.Height - 144; break;
            case "items3": x = screen.Width - size.Width - 12; y = screen.Height - size.Height - 188; break;
            case "menu": x = screen.Width - size.Width - 12; y = screen.Height - size.Height - 12; break;
            case "experience": x = (screen.Width - size.Width) / 2; y = screen.Height - size.Height - 8; break;
            case "chat": y = screen.Height - size.Height - (screen.Width < 1300 ? 110 : 12); break;
        }
        return Clamp(new Point(x, y), size, screen);
    }
}
