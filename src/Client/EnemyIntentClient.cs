/*
 * Tracks upcoming enemy actions from EnemyIntent packets and shows the three that end soonest in a
 * movable panel with countdown bars. The packet handler, registered at module initialization,
 * writes into a shared dictionary keyed by object ID, and the panel reads and prunes that
 * dictionary as it draws. An entry is removed when its time passes, when a packet for it carries
 * no time or no action, or when its object is no longer visible and alive on the map.
 */
using Client.Controls;
using Client.Models;
using Client.Scenes;
using Client.UserModels;
using Library;
using Library.Network;
using Library.Network.ServerPackets;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;

namespace Client.Envir;

internal static class EnemyIntentClient
{
    /// <summary>
    /// Until is the local time at which the intent counts as over.
    /// </summary>
    private sealed record State(EnemyIntent Packet, DateTime Until);
    private static readonly Dictionary<uint, State> Active = [];
    private static IntentPanel? panel;
    private static GameScene? scene;

    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void Register() => PacketExtensionRegistry.Register<CConnection, EnemyIntent>((_, p) =>
    {
        // A different or missing game scene invalidates every stored intent and the panel, which
        // belonged to the old scene.
        if (!ReferenceEquals(scene, Scenes.GameScene.Game)) { Active.Clear(); panel?.Dispose(); panel = null; scene = Scenes.GameScene.Game; }
        if (scene is null) return;
        // A non-positive time or empty action cancels that object's intent. Otherwise the entry is
        // stored only while there are fewer than 512 entries or when it updates an existing
        // object, and its time is clamped to 1..120000 ms, so a 300000 ms packet expires after two
        // minutes.
        if (p.RemainingMilliseconds <= 0 || string.IsNullOrEmpty(p.Action)) Active.Remove(p.ObjectID);
        else if (Active.Count < 512 || Active.ContainsKey(p.ObjectID)) Active[p.ObjectID] = new State(p, CEnvir.Now.AddMilliseconds(System.Math.Clamp(p.RemainingMilliseconds, 1, 120000)));
        // The panel is recreated if it was disposed, and its visibility is set on every packet,
        // not only on creation.
        if (panel is null || panel.IsDisposed) panel = new IntentPanel(); panel.Visible = Active.Count > 0;
    });

    private sealed class IntentPanel : DXWindow
    {
        public override WindowType Type => WindowType.EncounterDetails;
#pragma warning disable CA2252
        public override bool CustomSize => false;
#pragma warning restore CA2252
        public override bool AutomaticVisibility => false;
        private readonly DXLabel[] labels = new DXLabel[3];
        private readonly DXControl[] bars = new DXControl[3];
        private DateTime next;
        public IntentPanel()
        {
            Parent = Scenes.GameScene.Game; TitleLabel.Text = "Enemy Intent"; SetClientSize(new System.Drawing.Size(350, 265)); Movable = true;
            Location = new(System.Math.Max(0, Parent.Size.Width - Size.Width - 18), System.Math.Min(210, System.Math.Max(0, Parent.Size.Height - Size.Height)));
            // Each of the three rows takes an 85-pixel slot: a wrapping label and, below it, a
            // 5-pixel dark track whose goldenrod child is the shrinking bar.
            for (int i = 0; i < 3; i++) { labels[i] = new DXLabel { Parent = this, AutoSize = false, PassThrough = true, ForeColour = System.Drawing.Color.AntiqueWhite, Location = new(ClientArea.X + 10, ClientArea.Y + 5 + i * 85), Size = new(330, 70), DrawFormat = TextFormatFlags.WordBreak }; DXControl bg = new() { Parent = this, PassThrough = true, DrawTexture = true, BackColour = System.Drawing.Color.FromArgb(45, 30, 16), Location = new(ClientArea.X + 10, ClientArea.Y + 79 + i * 85), Size = new(330, 5) }; bars[i] = new DXControl { Parent = bg, PassThrough = true, DrawTexture = true, BackColour = System.Drawing.Color.Goldenrod, Size = bg.Size }; }
            // Refresh is tied to drawing rather than to a timer.
            BeforeChildrenDraw += (_, _) => Refresh();
        }
        private void Refresh()
        {
            // Throttles the work to once every 100 ms.
            if (CEnvir.Now < next || Scenes.GameScene.Game?.MapControl is null) return; next = CEnvir.Now.AddMilliseconds(100);
            // Removes intents whose time has passed or whose object is not among the map's
            // visible, living objects.
            HashSet<uint> objects = Scenes.GameScene.Game.MapControl.Objects.Where(x => x.Visible && !x.Dead).Select(x => x.ObjectID).ToHashSet(); foreach (uint id in Active.Where(x => x.Value.Until <= CEnvir.Now || !objects.Contains(x.Key)).Select(x => x.Key).ToArray()) Active.Remove(id);
            State[] states = [.. Active.Values.OrderBy(x => x.Until).Take(3)];
            for (int i = 0; i < 3; i++)
            {
                labels[i].Visible = bars[i].Parent.Visible = i < states.Length;
                if (i >= states.Length) continue; State state = states[i]; double ms = System.Math.Max(0, (state.Until - CEnvir.Now).TotalMilliseconds);
                labels[i].Text = state.Packet.Name + ": " + state.Packet.Action + (state.Packet.DurationMilliseconds > 0 ? $" ({ms / 1000:0.0}s)" : "") + "\n" + state.Packet.Counterplay;
                bars[i].Parent.Visible = state.Packet.DurationMilliseconds > 0;
                // Bar width is the share of the full duration that remains: 1000 ms left of 4000
                // gives 330 * 0.25 = 82 pixels, and Max(1, ...) prevents division by zero.
                bars[i].Size = new System.Drawing.Size((int)(330 * System.Math.Clamp(ms / System.Math.Max(1, state.Packet.DurationMilliseconds), 0, 1)), 5);
            }
            // Keeps the movable panel inside its parent after it is dragged or the parent is
            // resized.
            Location = new(System.Math.Clamp(Location.X, 0, System.Math.Max(0, Parent.Size.Width - Size.Width)), System.Math.Clamp(Location.Y, 0, System.Math.Max(0, Parent.Size.Height - Size.Height)));
            Visible = states.Length > 0;
        }
    }
}
