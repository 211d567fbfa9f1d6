/*
 * Shows adventure status from the server in a paged journal window and turns the window's buttons
 * into request packets. A handler registered at module load first offers each AdventureStatus
 * packet to the classic HUD journal, and only when that returns false does it open its own window
 * instead. Previous and Next page through the text on the client. The other buttons enqueue an
 * AdventureRequest, DynastyRequest or TaishanRequest for the server to answer.
 */
using System.Drawing;
using System.Runtime.CompilerServices;
using System.Windows.Forms;
using Client.Controls;
using Client.Scenes;
using Client.UserModels;
using Library.Network;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
namespace Client.Envir;

internal static class AdventureClient
{
  private static Journal window;

  [ModuleInitializer]
  internal static void Register() => PacketExtensionRegistry.Register<CConnection, AdventureStatus>((connection, packet) =>
  {
    // When there is no game or classic HUD, the null-conditional chain yields null, and ?? false
    // lets the packet fall through to the standalone window.
    if (GameScene.Game?.ClassicHud?.Journal.Receive(packet) ?? false) return;
    // Only one standalone window exists at a time. The old one is disposed even when no new one is
    // made because the game scene is gone.
    window?.Dispose();
    if (GameScene.Game != null) window = new Journal(packet.Title, packet.Text ?? "");
  });

  private sealed class Journal : DXWindow
  {
    public override WindowType Type => WindowType.EncounterDetails;
    public override bool CustomSize => false;
    public override bool AutomaticVisibility => false;
    public Journal(string title, string text)
    {
      Parent = GameScene.Game;
      TitleLabel.Text = title;
      SetClientSize(new Size(500, 500));
      string[] lines = [.. text.Split('\n').SelectMany(Wrap)];
      // The page count is a ceiling division by 13 lines, so 27 wrapped lines give (27 + 12) / 13
      // = 3 pages. The Max keeps at least one page.
      int page = 0, pages = Math.Max(1, (lines.Length + 12) / 13);
      DXLabel body = new() { Parent = this, AutoSize = false, Location = new Point(ClientArea.X + 12, ClientArea.Y + 12), Size = new Size(476, 270), ForeColour = System.Drawing.Color.AntiqueWhite, DrawFormat = TextFormatFlags.WordBreak };
      void Render()
      {
        body.Text = string.Join("\n", lines.Skip(page * 13).Take(13)) + (pages > 1 ? $"\nPage {page + 1}/{pages}" : "");
      }

      Button("Previous", 12, 280).MouseClick += (_, _) =>
      {
        // Both ends are clamped, so Previous on the first page or Next on the last just redraws
        // the same page.
        page = Math.Max(0, page - 1);
        Render();
      };
      Button("Next", 260, 280).MouseClick += (_, _) =>
      {
        page = Math.Min(pages - 1, page + 1);
        Render();
      };
      Button("Explore / Sites", 12, 315).MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "sites" });
      Button("Investigate Nearby", 260, 315).MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "explore" });
      Button("Class Mastery", 12, 350).MouseClick += (_, _) =>
      {
        // The trial request is sent only from the Yes button. Answering No or closing the box
        // sends nothing.
        new DXMessageBox("Enter a solo class trial? Death follows your realm's normal rules, including permanent Hardcore death. The attempt lasts six minutes and uses the server's configured cooldown.", "Class Mastery", DXMessageBoxButtons.YesNo).YesButton.MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "mastery" });
      }; Button("Class Records", 260, 350).MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "ladder" });
      Button("Collect Rewards", 12, 385).MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "claim" });
      Button("Leave Completed Trial", 260, 385).MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "leave" });
      Button("Nemesis Hunts", 12, 420).MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "nemesis" });
      Button("My Progress", 260, 420).MouseClick += (_, _) => CEnvir.Enqueue(new AdventureRequest { Action = "journal" });
      Button("Fallen Dynasty Campaign", 12, 455).MouseClick += (_, _) => CEnvir.Enqueue(new DynastyRequest { Action = "status" });
      Button("Regional Campaign", 260, 455).MouseClick += (_, _) => CEnvir.Enqueue(new TaishanRequest { Action = "status" });
      Render();
      // Centres the window in the parent, clamped to 0 so a parent smaller than the window keeps
      // it at the top-left corner.
      Location = new Point(Math.Max(0, (Parent.Size.Width - Size.Width) / 2), Math.Max(0, (Parent.Size.Height - Size.Height) / 2));
      Visible = true;
    }

    private DXButton Button(string text, int x, int y)
    {
      DXButton b = new() { Parent = this, Location = new Point(ClientArea.X + x, ClientArea.Y + y), Size = new Size(228, DefaultHeight) };
      b.Label.Text = text;
      b.ButtonType = ButtonType.Default;
      return b;
    }

    private static IEnumerable<string> Wrap(string line)
    {
      while (line.Length > 68)
      {
        // LastIndexOf searches backwards from index 68, so the break is the last space that keeps
        // the piece within 68 characters. If there is no space, or only one at index 0, the line
        // is cut hard at 68. For a 100-character line whose last such space is at 60, the first
        // piece has 60 characters. The remaining 40 lose their leading space and go round the loop
        // again as 39.
        int split = line.LastIndexOf(' ', 68);
        if (split < 1) split = 68;
        yield return line[..split];
        line = line[split..].TrimStart();
      }
      yield return line;
    }
  }
}
