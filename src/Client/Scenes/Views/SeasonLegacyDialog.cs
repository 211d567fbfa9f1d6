/*
 * Shows season memorial entries sent by the server, one page at a time, on two tabs: fallen and
 * survivors. A detail pane shows the selected entry's identity, cause, date, equipment grid and
 * layered character portrait. ShowPage is the only entry point for data: it reuses or rebuilds one
 * shared window, stores the page's entries and selects the first. The tab and paging buttons only
 * enqueue a request, so nothing changes until the server's next response reaches ShowPage. The
 * portrait control stacks image layers from the snapshot's equipment, then scales and centres all
 * of them by one shared factor.
 */
using System;
using System.Collections.Generic;
using System.Numerics;
using Client.Controls;
using Client.Envir;
using Client.Models;
using Client.UserModels;
using Library;
using Library.Network.ClientPackets;
using Library.Network.ServerPackets;
using Shared.Envir;
using Shared.Rendering;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace Client.Scenes.Views
{
    public sealed class SeasonLegacyDialog : DXWindow
    {
        /// <summary>
        /// Shared instance that ShowPage rebuilds once it has been disposed or once the active
        /// scene has changed.
        /// </summary>
        private static SeasonLegacyDialog _current;
        private readonly DXLabel _count, _page, _name, _identity, _cause, _date, _snapshotNote, _empty, _unavailable;
        /// <summary>
        /// Eight fixed row panels stand in for the whole page; the scroll bar value picks which
        /// entries they show.
        /// </summary>
        private readonly DXControl[] _rows = new DXControl[8];
        private readonly DXLabel[] _rowNames = new DXLabel[8], _rowDetails = new DXLabel[8];
        /// <summary>
        /// One cell per equipment slot, where array index i is read as (EquipmentSlot)i when
        /// looking up names and items.
        /// </summary>
        private readonly DXControl[] _equipment = new DXControl[25];
        private readonly DXButton _previous, _next, _fallenTab, _survivorTab;
        private readonly DXVScrollBar _scroll;
        private readonly SeasonMemorialPortrait _portrait;
        /// <summary>
        /// Holds only the current server page; scrolling moves within it, while Previous and Next
        /// ask the server for a new one.
        /// </summary>
        private List<SeasonMemorialRow> _entries = [];
        /// <summary>
        /// Both values echo the last response, so Previous and Next stay on the same tab and ask
        /// for the neighbouring page.
        /// </summary>
        private SeasonMemorialRow _selected; private bool _fallen; private int _currentPage;
        public override WindowType Type => WindowType.InputWindow;
        public override bool CustomSize => false; public override bool AutomaticVisibility => false;
        private static readonly Color Gold=Color.FromArgb(219,186,116), Muted=Color.FromArgb(166,153,130);
        /// <summary>
        /// Centres on the active scene, clamped to 0 when the scene is smaller than the window.
        /// </summary>
        private SeasonLegacyDialog(){TitleLabel.Text="Season Memorial";Parent=ActiveScene;HasFooter=false;Movable=true;Size=new Size(742,554);Location=new Point(Math.Max(0,(ActiveScene.Size.Width-Size.Width)/2),Math.Max(0,(ActiveScene.Size.Height-Size.Height)/2));
            // Switching tabs always asks for page 0 of that tab.
            _fallenTab=Button("The Fallen",18,40,164);_survivorTab=Button("Survivors",190,40,164);_fallenTab.MouseClick+=(_,_)=>Request(true,0);_survivorTab.MouseClick+=(_,_)=>Request(false,0);
            // Row i shows entry _scroll.Value + i; with scroll 3, clicking row 2 selects entry 5,
            // and clicks past the end are ignored. The copy into row gives each handler its own
            // index. The wheel moves one step per event whatever its size, and a positive delta
            // scrolls up.
            _count=Label(this,"",20,76,350,25,Muted);Panel(18,108,356,347);for(int i=0;i<_rows.Length;i++){int row=i;_rows[i]=Panel(22,112+i*42,328,39);_rowNames[i]=Label(_rows[i],"",10,3,308,18,Gold,true);_rowDetails[i]=Label(_rows[i],"",10,21,308,16,Muted);_rowNames[i].PassThrough=_rowDetails[i].PassThrough=true;_rows[i].MouseClick+=(_,_)=>{int index=_scroll.Value+row;if(index<_entries.Count)Select(_entries[index]);};_rows[i].MouseWheel+=(_,e)=>_scroll.Value-=Math.Sign(e.Delta);}
            // VisibleSize matches the eight rows, and every value change repaints them.
            _scroll=new DXVScrollBar{Parent=this,Location=new Point(352,112),Size=new Size(18,336),VisibleSize=8};_scroll.ValueChanged+=(_,_)=>RefreshRows();
            _empty=Label(this,"",42,190,308,100,Muted);_empty.DrawFormat=TextFormatFlags.HorizontalCenter|TextFormatFlags.WordBreak;
            // ShowPage enables these buttons only when the neighbouring page exists, which keeps
            // requests in range.
            _previous=Button("Previous",18,471,98);_next=Button("Next",276,471,98);_previous.MouseClick+=(_,_)=>Request(_fallen,_currentPage-1);_next.MouseClick+=(_,_)=>Request(_fallen,_currentPage+1);_page=Label(this,"",119,476,154,20,Gold);_page.DrawFormat=TextFormatFlags.HorizontalCenter;
            Label(this,"Select a name to view their memorial.",20,514,356,18,Muted);
            Panel(390,40,334,490);_name=Label(this,"Choose an adventurer",405,51,304,29,Gold,true);_name.Font=new Font("Segoe UI",13,FontStyle.Bold);_identity=Label(this,"",406,83,302,22,Muted);
            Panel(402,114,310,55);_cause=Label(this,"",413,122,288,22,Color.FromArgb(221,143,128));_date=Label(this,"",413,146,288,18,Muted);
            _portrait=new SeasonMemorialPortrait{Parent=this,Location=new Point(443,180),Size=new Size(229,263)};
            // Slots 0–8 form the left column and 9–17 the right, 30 px apart from y 180; slots
            // 18–24 form a bottom row 36 px apart. For example, slot 10 lands at (680, 210) and
            // slot 20 at (503, 454).
            for(int i=0;i<_equipment.Length;i++){int slot=i;int x=i<9?407:i<18?680:431+(i-18)*36;int y=i<18?180+(i%9)*30:454;_equipment[i]=Panel(x,y,28,28);_equipment[i].Hint=SlotName(i);_equipment[i].BeforeChildrenDraw+=(_,_)=>DrawItem(slot);}
            // Closing the window also sends NPCClose to the server.
            _snapshotNote=Label(this,"",410,492,294,31,Muted);_snapshotNote.DrawFormat=TextFormatFlags.HorizontalCenter|TextFormatFlags.WordBreak;_unavailable=Label(this,"Outfit unavailable\n\nThis character fell before\nequipment snapshots were recorded.",435,280,244,100,Muted);_unavailable.DrawFormat=TextFormatFlags.HorizontalCenter|TextFormatFlags.WordBreak;CloseButton.MouseClick+=(_,_)=>CEnvir.Enqueue(new NPCClose());}
        private DXControl Panel(int x,int y,int width,int height)=>new(){Parent=this,Location=new Point(x,y),Size=new Size(width,height),DrawTexture=true,BackColour=Color.FromArgb(22,17,13),Border=true,BorderColour=Color.FromArgb(76,62,39)};
        /// <summary>
        /// Labels have a fixed size and cut long text with an ellipsis; NoPrefix draws '&amp;' as
        /// itself.
        /// </summary>
        private static DXLabel Label(DXControl parent,string text,int x,int y,int width,int height,Color colour,bool bold=false)=>new(){Parent=parent,Text=text,Location=new Point(x,y),Size=new Size(width,height),AutoSize=false,ForeColour=colour,Font=new Font("Segoe UI",9,bold?FontStyle.Bold:FontStyle.Regular),DrawFormat=TextFormatFlags.EndEllipsis|TextFormatFlags.NoPrefix};
        private DXButton Button(string text,int x,int y,int width)=>new(){Parent=this,Location=new Point(x,y),Size=new Size(width,26),LabelStyle=ButtonLabelStyle.Gold,Label={Text=text}};
        private static void Request(bool fallen,int page)=>CEnvir.Enqueue(new SeasonLegacyPageRequest{Fallen=fallen,Page=page});
        /// <summary>
        /// Rows past the end of the page are hidden; the highlight compares each entry with
        /// _selected by reference.
        /// </summary>
        private void RefreshRows(){for(int i=0;i<_rows.Length;i++){int index=_scroll.Value+i;bool visible=index<_entries.Count;_rows[i].Visible=visible;if(visible){var e=_entries[index];_rowNames[i].Text=e.Name;_rowDetails[i].Text=$"Season {e.SeasonNumber}    •    Level {e.Level}    •    Rebirth {e.Rebirth}";_rows[i].BackColour=e==_selected?Color.FromArgb(61,46,24):Color.FromArgb(27,22,17);_rows[i].BorderColour=e==_selected?Gold:Color.FromArgb(62,51,34);}}}
        private void Select(SeasonMemorialRow entry)
        {
            // A null entry, as on an empty page, resets the pane to its placeholder text; the
            // outfit notice appears only for an entry without a snapshot.
            _selected=entry;_portrait.Snapshot=entry?.Snapshot;_portrait.TextureValid=false;_unavailable.Visible=entry!=null&&entry.Snapshot==null;
            // Without a snapshot the class is unknown, so "Hardcore" is shown in its place.
            _name.Text=entry?.Name??"Choose an adventurer";_identity.Text=entry==null?"":$"Season {entry.SeasonNumber}   •   {(entry.Snapshot==null?"Hardcore":entry.Snapshot.Class.ToString())}   •   Lv {entry.Level} / R{entry.Rebirth}";
            // The hint holds the full death cause for when the label is cut short; survivors
            // without a snapshot show solo trial 0.
            _cause.Text=entry==null?"":(_fallen?$"Fell to {entry.DeathCause}":$"Survived the season • Solo trial {entry.Snapshot?.HighestSoloTrial??0}");_cause.Hint=entry?.DeathCause;
            _date.Text=entry==null?"":(_fallen?entry.DeathUtc.ToLocalTime().ToString("dd MMM yyyy  •  HH:mm"):"Preserved in the season archive");
            // A nemesis history, on either tab, replaces the date text, and the date then moves
            // into the hint.
            if(!string.IsNullOrWhiteSpace(entry?.NemesisHistory)){_date.Text=entry.NemesisHistory;_date.Hint=$"{entry.NemesisHistory}\n{entry.DeathUtc.ToLocalTime():dd MMM yyyy HH:mm}";}else _date.Hint=null;
            _snapshotNote.Text=entry?.Snapshot!=null?(_fallen?"Equipment preserved at the moment of death":"Equipment preserved at season end"):entry==null?"":"Equipment was not recorded for this older memorial.";
            // Durability is stored in thousandths, so 12500 shows as 12.5. Stat amounts always
            // carry a sign: 5 gives "+5", -3 gives "-3", 0 gives "0". Textures are invalidated so
            // the cells redraw for the new entry.
            for(int i=0;i<_equipment.Length;i++){_equipment[i].Visible=entry?.Snapshot!=null;var item=entry?.Snapshot?.Equipment?.FirstOrDefault(x=>x.Slot==i);_equipment[i].Hint=item==null?SlotName(i):$"{item.Name}\n{SlotName(i)} • {item.Rarity}\nDurability {item.CurrentDurability/1000f:0.0} / {item.MaxDurability/1000f:0.0}"+(item.Stats!=null&&item.Stats.Count>0?"\n"+string.Join("\n",item.Stats.Select(x=>$"{x.Stat}: {x.Amount:+0;-0;0}")):"");_equipment[i].TextureValid=false;}
            RefreshRows();
        }
        /// <summary>
        /// Any slot name not listed keeps its plain enum name.
        /// </summary>
        private static string SlotName(int slot)=>((EquipmentSlot)slot).ToString().Replace("BraceletL","Left bracelet").Replace("BraceletR","Right bracelet").Replace("RingL","Left ring").Replace("RingR","Right ring").Replace("WeaponSkin","Weapon appearance").Replace("HelmetSkin","Helmet appearance").Replace("HorseArmour","Horse armour");
        /// <summary>
        /// Scales an icon to fit a 24 px box but never enlarges it, then centres it in the 28 px
        /// cell. A 48×32 icon scales by 0.5 to 24×16, giving an offset of (2, 6). The Max(1, …)
        /// calls stop a zero size from reaching the division or the target rectangle.
        /// </summary>
        private void DrawItem(int slot){var item = _selected?.Snapshot?.Equipment?.FirstOrDefault(x => x.Slot == slot);MirImage image=null;RenderTexture texture=default;Rectangle? source=null;if(item==null||!CEnvir.LibraryList.TryGetValue(LibraryFile.ShapeEffect,out MirLibrary library)||!library.TryGetTexture(item.Image,ImageType.Image,out image,out texture,out source))return;var cell=_equipment[slot];float scale=Math.Min(1,Math.Min(24f/Math.Max(1,image.Width),24f/Math.Max(1,image.Height)));int width=Math.Max(1,(int)(image.Width*scale)),height=Math.Max(1,(int)(image.Height*scale));var target=new Rectangle(cell.DisplayArea.X+(28-width)/2,cell.DisplayArea.Y+(28-height)/2,width,height);PresentTexture(texture,source,cell,target,Color.White,cell);}
        public static void ShowPage(SeasonLegacyPage response)
        {
            // A null entry list becomes an empty page. Scrolling resets to the top, and the scroll
            // bar appears only when there are more than eight entries. The page label counts from
            // 1, so page 0 of 3 shows "1 / 3", with Previous disabled and Next enabled.
            if(_current==null||_current.IsDisposed||_current.Parent!=ActiveScene)_current=new SeasonLegacyDialog();var dialog=_current;dialog.Visible=true;dialog.BringToFront();dialog._fallen=response.Fallen;dialog._currentPage=response.Page;dialog._entries=response.Entries??[];dialog._count.Text=response.Fallen?$"THE FALLEN   /   {response.Total} remembered":$"SURVIVORS   /   {response.Total} recorded";dialog._fallenTab.Label.ForeColour=response.Fallen?Color.White:Muted;dialog._survivorTab.Label.ForeColour=response.Fallen?Muted:Color.White;dialog._fallenTab.Border=response.Fallen;dialog._survivorTab.Border=!response.Fallen;dialog._fallenTab.BorderColour=dialog._survivorTab.BorderColour=Gold;dialog._scroll.MaxValue=dialog._entries.Count;dialog._scroll.Value=0;dialog._scroll.Visible=dialog._entries.Count>dialog._rows.Length;dialog._empty.Visible=dialog._entries.Count==0;dialog._empty.Text=response.Fallen?"No Hardcore deaths have been recorded.":"Survivors are honoured here after the season ends.";dialog._page.Text=$"{response.Page+1} / {response.PageCount}";dialog._previous.Enabled=response.Page>0;dialog._next.Enabled=response.Page+1<response.PageCount;dialog.Select(dialog._entries.FirstOrDefault());}
    }

    internal sealed class SeasonMemorialPortrait : DXControl
    {
        public SeasonCharacterSnapshot Snapshot { get; set; }
        public SeasonMemorialPortrait() => BeforeChildrenDraw += (_, _) => DrawPortrait();
        private void DrawPortrait()
        {
            // Entries without a snapshot get no portrait.
            if (Snapshot == null) return;
            var layers = new List<(MirLibrary Library, int Index, Color Colour, ImageType Type)>();
            SeasonEquipmentSnapshot Item(EquipmentSlot slot) => Snapshot.Equipment?.FirstOrDefault(x => x.Slot == (int)slot);
            var armour = Item(EquipmentSlot.Armour);
            // An appearance skin takes priority over the equipped weapon or helmet.
            var weapon = Item(EquipmentSlot.WeaponSkin) ?? Item(EquipmentSlot.Weapon);
            var helmet = Item(EquipmentSlot.HelmetSkin) ?? Item(EquipmentSlot.Helmet);
            var costume = Item(EquipmentSlot.Costume);
            var shield = Item(EquipmentSlot.Shield);
            var hairColour = Color.FromArgb(Snapshot.HairColourArgb);

            // Layers are drawn in the order they are added, so later layers go on top. Negative
            // indexes, fully transparent colours and missing libraries or images are skipped.
            void Add(LibraryFile file,int index,Color colour,ImageType type=ImageType.Image){if(index<0||colour.ToArgb()==0||!CEnvir.LibraryList.TryGetValue(file,out var lib)||lib?.GetImage(index)==null)return;layers.Add((lib,index,colour,type));}
            // Adds the item's image in white, then its overlay tinted with the item colour; image
            // replaces the item's own index when given.
            void ItemImage(SeasonEquipmentSnapshot item,int? image=null){if(item==null)return;Add(LibraryFile.Humanoid,image ?? item.Image,Color.White);Add(LibraryFile.Humanoid,image ?? item.Image,Color.FromArgb(item.ColourArgb),ImageType.Overlay);}
            // Archers use ArcherJevItems mappings: a head layer first, then the body (bare when
            // there is no armour), then the bow, with hair from its own library on top.
            if (Snapshot.Class == MirClass.Archer)
            {
                Add(LibraryFile.Humanoid,ArcherJevItems.GetPaperDollHeadImage(Snapshot.Gender),Color.White);
                if(armour==null)Add(LibraryFile.Humanoid,ArcherJevItems.GetNakedPaperDollImage(Snapshot.Gender),Color.White);
                else ItemImage(armour,ArcherJevItems.TryGetArmourItemImage(armour.Shape,Snapshot.Gender,out int open)?open:armour.Image);
                if(weapon!=null)ItemImage(weapon,ArcherJevItems.TryGetBowItemImage(weapon.Shape,out int bow)?bow:weapon.Image);
                Add(LibraryFile.Archer_Jev, ArcherJevItems.GetPaperDollHairImage(Snapshot.Gender, Snapshot.HairType), hairColour);
            }
            else
            {
                // A costume, or armour with the CostumeFace effect, covers the head, so no helmet
                // or hair layer is added.
                bool fullCostume = costume != null || armour?.Effect == ItemEffect.CostumeFace;
                // This one hair style gets a layer beneath the body when the head is uncovered.
                if(!fullCostume && Snapshot.Class == MirClass.Assassin && Snapshot.Gender == MirGender.Female && Snapshot.HairType == 1 && helmet == null)
                    Add(LibraryFile.ProhibitedAreaNShape, 1160, hairColour);
                // The bare body is drawn only when no costume covers it.
                if (costume == null)
                    Add(LibraryFile.ProhibitedAreaNShape, Snapshot.Gender == MirGender.Male ? 0 : 1, Color.White);
                ItemImage(costume ?? armour);
                bool skin=costume?.Name?.EndsWith("(Skin)",StringComparison.OrdinalIgnoreCase)==true;
                // Costumes whose shape is in the hide set remove the weapon and shield, unless the
                // costume's name ends in "(Skin)".
                if(costume==null||skin||!PlayerObject.CostumeShapeHideWeapon.Contains(costume.Shape))
                {
                    ItemImage(weapon);
                    ItemImage(shield);
                }
                if(!fullCostume)
                {
                    if(helmet!=null)ItemImage(helmet);
                    else if(Snapshot.HairType>0)
                    {
                        // Hair styles count up from a per-class, per-gender base; a male
                        // non-assassin with hair type 3 uses index 60 + 2 = 62.
                        int baseIndex=Snapshot.Class==MirClass.Assassin?Snapshot.Gender==MirGender.Male?1100:1120:Snapshot.Gender==MirGender.Male?60:80;
                        Add(LibraryFile.ProhibitedAreaNShape,baseIndex+Snapshot.HairType-1,hairColour);
                    }
                }
            }
            // Only base image layers are measured; overlays are left out of the bounds.
            Rectangle bounds=Rectangle.Empty;
            foreach(var layer in layers.Where(x=>x.Type==ImageType.Image))
            {
                var image=layer.Library.GetImage(layer.Index);if(image==null)continue;var r=new Rectangle(image.OffSetX,image.OffSetY,image.Width,image.Height);bounds=bounds.IsEmpty?r:Rectangle.Union(bounds,r);
            }
            if(bounds.Width<=0||bounds.Height<=0)return;
            // Fits the bounds inside a 6 px margin, capped at 1.15. In a 229×263 control, 100×200
            // bounds give min(2.17, 1.255), which is then capped at 1.15.
            float scale=Math.Min(1.15f,Math.Min((Size.Width-12)/(float)bounds.Width,(Size.Height-12)/(float)bounds.Height));
            // Centres the scaled bounds, shifted by the bounds origin so that the offsets of every
            // layer land inside the control.
            float left=DisplayArea.X+(Size.Width-bounds.Width*scale)/2-bounds.X*scale,top=DisplayArea.Y+(Size.Height-bounds.Height*scale)/2-bounds.Y*scale;
            MirImage drawImage=null;RenderTexture texture=default;Rectangle? source=null;
            foreach(var layer in layers)
            {
                if(!layer.Library.TryGetTexture(layer.Index,layer.Type,out drawImage,out texture,out source))continue;
                // Overlay layers are sized by the overlay's own dimensions rather than the base
                // image's.
                int width=layer.Type==ImageType.Overlay?drawImage.OverlayWidth:drawImage.Width;int height=layer.Type==ImageType.Overlay?drawImage.OverlayHeight:drawImage.Height;
                var target=new Rectangle((int)(left+drawImage.OffSetX*scale),(int)(top+drawImage.OffSetY*scale),Math.Max(1,(int)(width*scale)),Math.Max(1,(int)(height*scale)));
                // The layer colour tints the texture; white leaves it unchanged.
                PresentTexture(texture,source,this,target,layer.Colour,this);
            }
        }
    }
}
