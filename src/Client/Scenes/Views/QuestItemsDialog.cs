/*
 * Shows the quest log's collected items in a read-only 6-by-8 item grid that scrolls a row at a
 * time. Two footer labels show either a summary or the hovered item's count against its
 * requirement. RefreshItems rebuilds the entry list and clamps the scroll row, then DrawItems
 * fills the visible cells from that row offset. With the classic HUD setting, ApplyObsidianStyle
 * replaces the library background with painted artwork and re-lays out the children.
 */
using System.Drawing;
using System.Windows.Forms;
using Client.Controls;
using Client.Envir;
using Library;
using Shared.Envir;

namespace Client.Scenes.Views;

public sealed class QuestItemsDialog:DXImageControl
{
    const int Columns=6,Rows=8;
    readonly DXItemGrid grid;readonly DXVScrollBar scroll;readonly DXLabel progress,quest;
    List<QuestItemDisplayEntry> entries=[];
    const int ArtworkBodyHeight=346;
    ObsidianCanvas obsidianArt;

    public QuestItemsDialog()
    {
        LibraryFile=LibraryFile.Interface;Index=130;FixedSize=true;Size=new(264,400);PixelDetect=false;Parent=ActiveScene;Movable=true;Sort=true;
        // Opens 6 pixels left of the inventory box; if that would put the left edge below zero, it
        // opens 6 pixels to the inventory's right instead.
        var inventory=GameScene.Game.InventoryBox;int x=inventory.Location.X-Size.Width-6;if(x<0)x=inventory.Location.X+inventory.Size.Width+6;
        // Clamps both axes so the dialog stays inside the scene; Math.Max(0, …) keeps the upper
        // bound valid when the scene is smaller than the dialog.
        Location=new(Math.Clamp(x,0,Math.Max(0,ActiveScene.Size.Width-Size.Width)),Math.Clamp(inventory.Location.Y,0,Math.Max(0,ActiveScene.Size.Height-Size.Height)));
        var close=new DXButton{Parent=this,Index=15,LibraryFile=LibraryFile.Interface,Hint=CEnvir.Language.CommonControlClose,HintPosition=HintPosition.Below};
        close.Location=new(Size.Width-close.Size.Width-3,3);
        close.MouseClick+=(_,_)=>Visible=false;
        var title=new DXLabel{Parent=this,Text="Quest Items",IsControl=false,Font=new(Config.FontName,CEnvir.FontSize(10F),FontStyle.Bold),ForeColour=Constants.PrimaryColour,Outline=true,OutlineColour=Color.Black};
        title.Location=new((Size.Width-title.Size.Width)/2,8);
        grid=new()
        {
            Parent=this,GridSize=new(Columns,Rows),GridPadding=1,Location=new(20,39),VisibleHeight=Rows,
            ItemGrid=new ClientUserItem[Columns*Rows],GridType=GridType.None,ReadOnly=true,AllowLink=false,BackColour=Color.Empty,Border=false
        };
        scroll=new()
        {
            Parent=this,Visible=false,VisibleSize=Rows,Change=1,MaxValue=Rows,
            Size=new(14,296),Location=new(244,39)
        };
        scroll.ValueChanged+=(_,_)=>DrawItems();
        MouseWheel+=scroll.DoMouseWheel;
        grid.MouseWheel+=scroll.DoMouseWheel;
        for(int slot=0;slot<grid.Grid.Length;slot++)
        {
            // Copies the loop variable so each hover handler keeps its own slot number; capturing
            // slot itself would give every handler the value left after the loop ends.
            int current=slot;
            grid.Grid[slot].MouseWheel+=scroll.DoMouseWheel;
            grid.Grid[slot].MouseEnter+=(_,_)=>ShowProgress(current);
            grid.Grid[slot].MouseLeave+=(_,_)=>ShowProgress(-1);
        }
        // The footer labels are created after the scroll and hover handlers are wired, which is
        // why ShowProgress checks them for null.
        progress=FooterLabel(351,Constants.PrimaryColour);quest=FooterLabel(369,Color.Silver);
        if(Config.ClassicHudEnabled)ApplyObsidianStyle(close,title);
        RefreshItems();
    }
    private void ApplyObsidianStyle(DXButton close,DXLabel title)
    {
        close.Visible=title.Visible=false;Size=new(350,556);
        obsidianArt=new ObsidianCanvas{Parent=this,Size=Size,Paint=(g,s)=>{ObsidianDrawing.Frame(g,new(Point.Empty,s),45);ObsidianDrawing.Header(g,s,"COLLECTED FOR YOUR QUESTS","Quest items");for(int r=0;r<Rows;r++)for(int c=0;c<Columns;c++)ObsidianDrawing.Slot(g,new(25+c*51,105+r*43,49,40));ObsidianDrawing.Line(g,22,470,328,470);}};
        Controls.Remove(obsidianArt);Controls.Insert(0,obsidianArt);
        var obsidianClose=new ObsidianButton{Parent=this,Quiet=true,Label={Text="×"},Location=new(308,31),Size=new(24,24)};obsidianClose.MouseClick+=(_,_)=>Visible=false;
        grid.Location=new(22,102);grid.Size=new(306,348);
        for(int i=0;i<grid.Grid.Length;i++)
        {
            // Slot pitch is 51 by 43 pixels; with the grid at (22,102) and the 3-pixel offset,
            // slot 0 lands at (25,105), on the first slot frame painted by the canvas.
            var slot=grid.Grid[i];slot.Location=new(3+(i%Columns)*51,3+(i/Columns)*43);slot.Size=new(49,40);slot.ObsidianCell=true;slot.DrawTexture=false;slot.Border=false;
        }
        scroll.Location=new(330,102);scroll.Size=new(12,348);
        progress.Location=new(22,487);progress.Size=new(306,23);progress.Font=ObsidianDrawing.Font(11f);
        // Clamps again because the dialog has grown to 350 by 556 and may now run past the scene
        // edges.
        quest.Location=new(22,514);quest.Size=new(306,23);quest.Font=ObsidianDrawing.Font(11f);Location=ClassicUiTheme.Clamp(Location,Size,ActiveScene.Size);
    }
    DXLabel FooterLabel(int y,Color colour)=>new(){Parent=this,Location=new(17,y),Size=new(230,18),AutoSize=false,ForeColour=colour,IsControl=false,DrawFormat=TextFormatFlags.HorizontalCenter|TextFormatFlags.EndEllipsis|TextFormatFlags.VerticalCenter|TextFormatFlags.NoPrefix};
    public void RefreshItems()
    {
        if(IsDisposed)return;
        entries=QuestItemDisplay.Build(GameScene.Game?.QuestLog);
        // MaxValue is the number of entry rows, rounded up, but never below Rows: 50 entries give
        // 9 rows, while 10 entries still give 8.
        scroll.MaxValue=Math.Max(Rows,(entries.Count+Columns-1)/Columns);
        // Keeps the row offset within MaxValue-Rows after the list shrinks: with 9 rows the offset
        // may be 0 or 1, and with 8 or fewer it is forced to 0.
        scroll.Value=Math.Min(scroll.Value,Math.Max(0,scroll.MaxValue-Rows));
        DrawItems();
    }
    void DrawItems()
    {
        for(int i=0;i<grid.Grid.Length;i++)
        {
            // Cells past the end of the list are cleared, so items and hints from an earlier
            // scroll position or refresh do not stay behind.
            int index=scroll.Value*Columns+i;DXItemCell cell=grid.Grid[i];
            if(index>=entries.Count)
            {
                cell.Item=null;cell.Hint=null;
                continue;
            }
            var entry=entries[index];cell.Item=new ClientUserItem(entry.Item,entry.Count){Flags=UserItemFlags.QuestItem};
            cell.Hint=$"{entry.Item.ItemName}: {entry.Count:N0} / {entry.Required:N0}\n{entry.QuestName}";
        }
        ShowProgress(-1);
    }
    void ShowProgress(int slot)
    {
        if(progress==null||quest==null)return;
        int index=scroll.Value*Columns+slot;
        if(slot>=0&&index<entries.Count)
        {
            var entry=entries[index];
            progress.Text=$"{entry.Item.ItemName}  {entry.Count:N0} / {entry.Required:N0}";
            quest.Text=entry.QuestName;
            return;
        }
        progress.Text=entries.Count==0?"No collected quest items":$"{entries.Count:N0} quest item{(entries.Count==1?"":"s")}";
        // The scroll hint appears only with more than 48 entries, the most that fit without
        // scrolling.
        quest.Text=entries.Count>Columns*Rows?"Mouse wheel to scroll - Hover for progress":"Hover for progress - No bag space used";
    }
    protected override void DrawMirTexture()
    {
        if(obsidianArt!=null)return;
        if(Library==null||!Library.TryGetTexture(Index,ImageType.Image,out var mirImage,out var renderTexture,out Rectangle? source))
            return;
        var sourceRect=source ?? new Rectangle(0,0,mirImage.Width,mirImage.Height);
        var colour=IsEnabled?ForeColour:Color.FromArgb(75,75,75);
        // Draws the background in three parts so it fits any height: the top 346 rows unchanged,
        // one source row 13 rows above the image bottom repeated as filler, then the image's
        // bottom 12 rows pinned to the dialog's bottom.
        DXControl.PresentTexture(renderTexture,new(sourceRect.X,sourceRect.Y,mirImage.Width,ArtworkBodyHeight),
            Parent,new(DisplayArea.X,DisplayArea.Y,mirImage.Width,ArtworkBodyHeight),colour,this);
        // At the default height of 400 this repeats the row 42 times, for rows 346 to 387, leaving
        // rows 388 to 399 for the bottom piece.
        for(int edge=ArtworkBodyHeight;edge<Size.Height-12;edge++)
            DXControl.PresentTexture(renderTexture,new(sourceRect.X,sourceRect.Y+sourceRect.Height-13,mirImage.Width,1),
                Parent,new(DisplayArea.X,DisplayArea.Y+edge,mirImage.Width,1),colour,this);
        DXControl.PresentTexture(renderTexture,new(sourceRect.X,sourceRect.Y+sourceRect.Height-12,mirImage.Width,12),
            Parent,new(DisplayArea.X,DisplayArea.Y+Size.Height-12,mirImage.Width,12),colour,this);
        mirImage.ExpireTime=Time.Now+Config.CacheDuration;
    }
    public override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        if(e.KeyCode!=Keys.Escape)return;
        Visible=false;
        // With EscapeCloseAll off the key is marked handled after hiding the dialog; otherwise it
        // is left unhandled.
        if(!Config.EscapeCloseAll) e.Handled=true;
    }
}
