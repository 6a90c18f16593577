/*
 * Builds and refreshes the overlay's rows: countdown timer rows, a gradient separator, the meter's
 * column header and one clickable button per participant. Columns() picks the metric columns from
 * settings and the current metric. RowGrid puts three fixed leading columns before one column per
 * entry of _columns, so header cells and participant cells line up at index 3+slot.
 * CreateParticipant builds a row once and returns a ParticipantBinding holding its parts.
 * UpdateParticipant then rewrites only the values that changed and retargets the bar animation
 * kept in _barMotions by participant key. UpdatePinned shows the pinned host while the own
 * player's row is scrolled out of view.
 */
using System;
using System.Windows;
using System.Linq;
using System.Collections.Generic;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace BelleVio.Own.App;

public sealed partial class Overlay : HudWindow
{
    /// <summary>
    /// Returns a three-column grid: name over wrapping detail text, an optional bell toggle, and a
    /// countdown. The countdown and any live detail are registered in _timers and _timerDetails, so
    /// later refreshes can update them without rebuilding the row.
    /// </summary>
    private Grid TimerRow(string name, string detail, DateTimeOffset due, bool boss, string tooltip, (bool Enabled, Action Toggle)? bell = null, TimeSpan? remaining = null, bool estimated = false, Func<DateTimeOffset, string>? liveDetail = null)
    {
        var grid=new Grid{Margin=new Thickness(0,5,0,3),ToolTip=tooltip};
        grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var heading=new StackPanel{Margin=new Thickness(0,0,8,0)};
        heading.Children.Add(DarkFantasyHud.Text(name,13));
        var description=DarkFantasyHud.Text(detail,11,DarkFantasyHud.Muted);description.TextWrapping=TextWrapping.Wrap;heading.Children.Add(description);
        // The closure captures this row's description block, so each call of the registered action
        // rewrites only this row's detail text for the time it is given.
        if(liveDetail is not null)_timerDetails.Add(now=>description.Text=liveDetail(now));
        grid.Children.Add(heading);
        if(bell is not null)
        {
            // The bell glyph, tooltip and colour all follow Enabled at build time; toggling does
            // not change this button, so the row must be rebuilt to show the new state.
            var button=SmallButton(bell.Value.Enabled?"🔔":"🔕",bell.Value.Toggle,bell.Value.Enabled?Tr.T("Уведомление включено. Нажмите, чтобы выключить."):Tr.T("Уведомление выключено. Нажмите, чтобы включить."),false);
            button.FontFamily=new FontFamily("Segoe UI Symbol");
            button.Foreground=bell.Value.Enabled?DarkFantasyHud.Gold:DarkFantasyHud.Muted;
            button.Margin=new Thickness(0,0,6,0);button.VerticalAlignment=VerticalAlignment.Center;
            Grid.SetColumn(button,1);grid.Children.Add(button);
        }
        // A given remaining value overrides due minus now. A boss whose time is zero or past shows
        // the waiting label instead of a duration, and estimated rows get a leading "≈ ". Example:
        // boss, due 10 s ago, remaining null gives the waiting label; a non-boss in the same case
        // gets Ui.Duration of a negative span.
        var countdown=DarkFantasyHud.Text((estimated?"≈ ":"")+(boss && (remaining??due-DateTimeOffset.Now)<=TimeSpan.Zero?Tr.T("Ожидается"):Ui.Duration(remaining??due-DateTimeOffset.Now)),15,boss?DarkFantasyHud.Gold:DarkFantasyHud.Accent);countdown.FontWeight=FontWeights.SemiBold;
        countdown.ToolTip=Tr.T("До начала · ")+due.ToLocalTime().ToString("dd.MM HH:mm:ss");
        // The last argument is due minus UtcNow minus remaining, or zero when remaining is absent.
        // Example: due 120 s away and remaining 90 s gives 30 s.
        _timers.Add(new(countdown,due,boss,estimated,remaining is {} left?due-DateTimeOffset.UtcNow-left:TimeSpan.Zero));
        Grid.SetColumn(countdown,2);grid.Children.Add(countdown);
        return grid;
    }

    /// <summary>
    /// A one-pixel horizontal rule, transparent at both ends and a solid translucent tint between
    /// 25% and 75% of its width.
    /// </summary>
    private static Border Separator()
    {
        return new Border
        {
            Height = 1,
            Background = new LinearGradientBrush(
                new GradientStopCollection
                {
                    new(Colors.Transparent,0),
                    new(Color.FromArgb(110,0xB9,0x97,0x5C),.25),
                    new(Color.FromArgb(110,0xB9,0x97,0x5C),.75),
                    new(Colors.Transparent,1),
                },
                new Point(0,0),new Point(1,0)),
            Margin=new Thickness(0,8,0,7),
        };
    }

    /// <summary>
    /// Rate is always the first column, titled HPS or DPS by the active metric. Current is left out
    /// in archive view, and Critical, Taken and Deaths appear only for the damage metric. Widths
    /// are fixed pixel sizes that RowGrid applies.
    /// </summary>
    private (ColumnKind Kind, string Title, double Width, string Tooltip)[] Columns()
    {
        bool healing=_app.Metric==MeterMetric.Hps;
        var visible=_app.Settings.OverlayColumns;
        var result=new List<(ColumnKind,string,double,string)>{(ColumnKind.Rate,healing?"HPS":"DPS",68,healing?Tr.T("Среднее лечение в секунду за бой"):Tr.T("Средний урон в секунду за бой"))};
        if(!IsArchive&&visible.HasFlag(OverlayColumns.CurrentRate))
            result.Add((ColumnKind.Current,Tr.T("сейчас"),60,Tr.T("За последние 5 секунд")));
        if(visible.HasFlag(OverlayColumns.Total))
            result.Add((ColumnKind.Total,healing?Tr.T("Лечение"):Tr.T("Урон"),68,healing?Tr.T("Всего лечения за бой"):Tr.T("Всего урона за бой")));
        if(visible.HasFlag(OverlayColumns.Share))
            result.Add((ColumnKind.Share,"%",44,Tr.T("Доля в итоге группы")));
        if(!healing&&visible.HasFlag(OverlayColumns.Critical)) result.Add((ColumnKind.Critical,Tr.T("Крит"),44,Tr.T("Доля критических попаданий")));
        if(!healing&&visible.HasFlag(OverlayColumns.Taken)) result.Add((ColumnKind.Taken,Tr.T("Получ."),64,Tr.T("Получено урона от монстров и других игроков")));
        if(!healing&&visible.HasFlag(OverlayColumns.Deaths)) result.Add((ColumnKind.Deaths,"✝",30,Tr.T("Смерти в этом бою по игровому сообщению смерти")));
        if(visible.HasFlag(OverlayColumns.Power)) result.Add((ColumnKind.Power,"CP",58,Tr.T("Боевая мощь из официального профиля NC; GS — в подсказке строки")));
        return result.ToArray();
    }

    private Grid RowGrid()
    {
        var grid=new Grid{Margin=new Thickness(5,0,5,0)};
        // Column 0 holds the rank, 1 the role icon, and 2 the star-sized name with a 60 minimum;
        // metric columns start at index 3, matching the 3+slot used by ColumnHeader and
        // CreateParticipant.
        grid.ColumnDefinitions.Add(new(){Width=new(22)});
        grid.ColumnDefinitions.Add(new(){Width=new(28)});
        grid.ColumnDefinitions.Add(new(){Width=new(1,GridUnitType.Star),MinWidth=60});
        foreach(var column in _columns)grid.ColumnDefinitions.Add(new(){Width=new(column.Width)});
        return grid;
    }

    private UIElement ColumnHeader()
    {
        var grid=RowGrid();grid.Margin=new(5,0,5,3);
        AddCell(grid,"#",0,11,DarkFantasyHud.Muted);AddCell(grid,Tr.T("Игрок"),2,11,DarkFantasyHud.Muted);
        // AddCell returns the TextBlock, so its default tooltip, the title text, can be replaced
        // with the column's description.
        for(int slot=0;slot<_columns.Length;slot++)AddCell(grid,_columns[slot].Title,3+slot,11,DarkFantasyHud.Muted,true).ToolTip=_columns[slot].Tooltip;
        return grid;
    }

    private static TextBlock AddCell(Grid grid,string value,int column,double size=13,Brush? ink=null,bool right=false)
    {
        var text=DarkFantasyHud.Text(value,size,ink);text.ToolTip=value;
        text.HorizontalAlignment=right?HorizontalAlignment.Right:HorizontalAlignment.Stretch;
        // Only metric columns (index above 2) get 4 left and 2 right padding; the rank, icon and
        // name columns sit flush.
        text.Margin=new(column>2?4:0,0,column>2?2:0,0);if(right)text.TextAlignment=TextAlignment.Right;
        Grid.SetColumn(text,column);grid.Children.Add(text);return text;
    }

    /// <summary>
    /// Identified players take their role from _app.DisplayRole; otherwise an Unknown role is
    /// guessed from the ability ids, and a known role is kept.
    /// </summary>
    private CombatRole DisplayedRole(ulong key,string name,CombatRole original,bool identified,IEnumerable<uint> abilities)
        => identified
            ? _app.DisplayRole(key,name,original)
            : original==CombatRole.Unknown ? RowSelection.GuessRole(abilities) : original;

    /// <summary>
    /// Gives explanatory text only when the role was filled in from Unknown. Otherwise it returns
    /// an empty string, which callers test with Length==0 before appending.
    /// </summary>
    private static string ClassSource(CombatRole original,CombatRole displayed,bool identified)
        => original==CombatRole.Unknown && displayed!=CombatRole.Unknown
            ? identified ? Tr.T("Класс уточнён по официальному профилю NC.") : Tr.T("Класс оценён по навыкам: имя игрока ещё не получено.")
            : "";

    private ParticipantBinding CreateParticipant(ulong key)
    {
        var row=new Button{Style=(Style)DarkFantasyHud.Theme["HudRowButton"],
            Background=DarkFantasyHud.RowBase,Height=RowHeight,MinHeight=RowHeight,
            Margin=new(0,1,0,1),Padding=new(0),
            HorizontalContentAlignment=HorizontalAlignment.Stretch,
            Cursor=Cursors.Hand};
        var grid=RowGrid();
        var rank=AddCell(grid,"",0,12,DarkFantasyHud.Muted);
        var icon=new ContentControl{HorizontalAlignment=HorizontalAlignment.Left,VerticalAlignment=VerticalAlignment.Center};
        Grid.SetColumn(icon,1);grid.Children.Add(icon);
        var name=AddCell(grid,"",2,_app.Settings.CompactRows?13:14);
        var values=new TextBlock[_columns.Length];
        for(int slot=0;slot<_columns.Length;slot++)
        {
            var kind=_columns[slot].Kind;
            values[slot]=AddCell(grid,"",3+slot,kind==ColumnKind.Rate?14:13,kind==ColumnKind.Current||kind==ColumnKind.Share||kind==ColumnKind.Critical?DarkFantasyHud.Muted:kind==ColumnKind.Deaths?DarkFantasyHud.Gold:null,true);
            if(kind==ColumnKind.Rate)
                values[slot].FontWeight=FontWeights.SemiBold;
        }
        // One motion per key is kept across row rebuilds, so a recreated row reuses the bar's
        // current value; only unseen keys get a new motion.
        if(!_barMotions.TryGetValue(key,out var motion))_barMotions[key]=motion=new(1);
        var layers=new Grid{ClipToBounds=true};
        var fill=new Border{CornerRadius=new(5),HorizontalAlignment=HorizontalAlignment.Left,Width=0,IsHitTestVisible=false,UseLayoutRounding=false,SnapsToDevicePixels=false, OpacityMask=new LinearGradientBrush(new GradientStopCollection{new(Colors.Black,0),new(Colors.Black,.93),new(Colors.Transparent,1)},new Point(0,0),new Point(1,0))};
        // On resize the fill width is the layer width times motion.Value; for example, 300 px at
        // 0.5 gives a 150 px bar.
        layers.SizeChanged+=(_,args)=>fill.Width=args.NewSize.Width*motion.Value;
        layers.Children.Add(fill);layers.Children.Add(grid);row.Content=layers;
        var binding=new ParticipantBinding(row,layers,fill,icon,rank,name,values);
        // Routes the click to healing details when the binding carries a healer, otherwise to
        // player details. This relies on UpdateParticipant having set Player beforehand.
        row.Click+=(_,_)=>{if(binding.Healer is{} healer)HealingDetails(healer);else Details(binding.Player!);};
        return binding;
    }

    /// <summary>
    /// Critical is CriticalHits*100/Hits, shown as a whole percent: 37 of 120 gives 30.83, shown as
    /// "31%". With no hits it shows a dash. Zero deaths show blank, and the default branch serves
    /// Taken.
    /// </summary>
    private string CellValue(ColumnKind kind,ParticipantTotals player)
        => kind switch
        {
            ColumnKind.Rate => RowSelection.Short(player.Dps),
            ColumnKind.Current => RowSelection.Short(player.RecentDps),
            ColumnKind.Total => RowSelection.Short(player.Damage),
            ColumnKind.Share => player.Share.ToString("0.0"),
            ColumnKind.Critical => player.Hits>0?(player.CriticalHits*100m/player.Hits).ToString("0")+"%":"—",
            ColumnKind.Deaths => player.Deaths>0?player.Deaths.ToString():"",
            ColumnKind.Power => player.Identified && _app.NcProfile(player.Key,player.Name) is {CombatPower:>0}profile ? RowSelection.Short(profile.CombatPower) : "—",
            _ => RowSelection.Short(player.DamageTaken)
        };

    /// <summary>
    /// Copies a presentation into an existing binding. Cells, styling, tooltip, icon and automation
    /// name are each written only when they differ, which keeps frequent refreshes from
    /// re-triggering layout.
    /// </summary>
    private void UpdateParticipant(ParticipantBinding binding,RowPresentation presentation,decimal leaderDamage,ImageSource? icon=null,bool refreshIcon=false)
    {
        var row=presentation.Row;var player=row.Participant;var healer=presentation.Healer;var displayedRole=presentation.Role;var classSource=ClassSource(player.Role,displayedRole,player.Identified);
        binding.Player=player;binding.Healer=healer;
        SetCell(binding.Rank,row.Rank.ToString());SetCell(binding.Name,Tr.T(player.Name));
        // Bounded by both lengths, so a binding built for a different column set cannot index past
        // its own array.
        for(int slot=0;slot<_columns.Length && slot<binding.Values.Length;slot++)
            SetCell(binding.Values[slot],CellValue(_columns[slot].Kind,player));
        // Own-row colours, border and weight are applied only when the flag flips, not on every
        // refresh.
        if(binding.Own!=player.IsOwn)
        {
            binding.Own=player.IsOwn;
            binding.Name.Foreground=player.IsOwn?DarkFantasyHud.Gold:DarkFantasyHud.Ink;
            binding.Button.Background=player.IsOwn?DarkFantasyHud.OwnRow:DarkFantasyHud.RowBase;binding.Button.BorderBrush=player.IsOwn?DarkFantasyHud.Gold:Brushes.Transparent;binding.Button.BorderThickness=new(player.IsOwn?3:0,0,0,0);
            binding.Name.FontWeight=player.IsOwn?FontWeights.SemiBold:FontWeights.Normal;
        }
        var metric=healer is null?"DPS":"HPS";
        var ncProfile=player.Identified ? _app.NcProfile(player.Key,player.Name) : null;
        // Adds a profile line with combat power (a dash when it is not positive) and the item
        // level, if present, with up to two decimals; it stays empty for unidentified players.
        var profileDetails=ncProfile is null?"":$"\nNC · CP {(ncProfile.CombatPower>0?ncProfile.CombatPower.ToString("N0"):"—")}"+(ncProfile.ItemLevel is {} itemLevel?" · GS "+itemLevel.ToString("0.##"):"");
        var detailText=(healer is null
            ? Tr.F("{0} · {1}\n{2} урона · {3} DPS за бой · сейчас {4}\n{5} попаданий · {6} критических · получено {7}",player.Name,Ui.RoleName(displayedRole),Ui.Number(player.Damage),Ui.Number(player.Dps),Ui.Number(player.RecentDps),player.Hits,player.CriticalHits,Ui.Number(player.DamageTaken))
            : Tr.F("{0} · {1}\n{2} лечения · {3} HPS за бой · сейчас {4}\n{5} событий · себе {6} · другим {7}",healer.Name,Ui.RoleName(displayedRole),Ui.Number(healer.Healing),Ui.Number(healer.Hps),Ui.Number(healer.RecentHps),healer.Ticks,Ui.Number(healer.SelfHealing),Ui.Number(healer.Healing-healer.SelfHealing)))
            +profileDetails+Tr.T("\nНажмите для навыков.")+(classSource.Length==0?"":"\n"+classSource);
        if(!Equals(binding.Button.ToolTip,detailText)) binding.Button.ToolTip=detailText;
        // The icon and fill are rebuilt only when requested and when the role, original role or
        // image changed. The image is compared by reference, so a new but equal ImageSource still
        // counts as a change.
        if(refreshIcon&&(binding.Role!=displayedRole||binding.OriginalRole!=player.Role||!ReferenceEquals(binding.Image,icon))) {
            binding.Role=displayedRole;binding.OriginalRole=player.Role;binding.Image=icon;
            binding.Fill.Background=DarkFantasyHud.RoleFill(displayedRole);
            binding.Icon.Content=DarkFantasyHud.Icon(icon);
            binding.Icon.ToolTip=(displayedRole==CombatRole.Unknown?Tr.T("Класс пока не получен из игровых данных"):icon is null?Ui.RoleName(displayedRole)+Tr.T(": игровая иконка не загружена"):Ui.RoleName(displayedRole))+(classSource.Length==0?"":"\n"+classSource);
        }
        // Reads the motion by key without a check, relying on CreateParticipant having added it
        // for this key. The target is the participant's damage as a fraction of the leader's.
        _barMotions[player.Key].SetTarget(RowSelection.DamageFraction(player.Damage,leaderDamage));
        var accessibleDetails=Tr.F("Место {0}, {1}, {2}, {3} {4} за бой, подробности навыков",row.Rank,player.Name,Ui.RoleName(displayedRole),RowSelection.Short(player.Dps),metric);
        accessibleDetails+=classSource.Length==0?"":". "+classSource;
        // The screen-reader name repeats rank, name, role and rate with the metric label, and is
        // reset only when the text differs.
        if(AutomationProperties.GetName(binding.Button)!=accessibleDetails) AutomationProperties.SetName(binding.Button,accessibleDetails);
    }

    private static void SetCell(TextBlock text,string value)
    {
        // Updates the text and its matching tooltip together, and only on change.
        if(text.Text!=value){text.Text=value;text.ToolTip=value;}
    }

    private void UpdatePinned()
    {
        bool ownBelow=false;
        if(_pinned is not null)
        {
            var own=_participants.Values.FirstOrDefault(binding=>binding.Player?.IsOwn==true);
            // The IsAncestorOf check comes first because TransformToAncestor throws for an element
            // that is not inside _scroll.
            if(own is not null && own.Button.IsVisible && _scroll.IsAncestorOf(own.Button))
            {
                var top=own.Button.TransformToAncestor(_scroll).Transform(new Point()).Y;
                // Counts the row as out of view when its top is above the viewport or its bottom
                // passes it by more than 1 px. Example: viewport 400, top 380, height 28 gives 408
                // > 401, so the pinned copy shows.
                ownBelow=top<0 || top+own.Button.ActualHeight>_scroll.ViewportHeight+1;
            }
        }
        // Stays collapsed when there is no pinned host content, no own row, or the own row is
        // fully visible.
        var visibility=ownBelow?Visibility.Visible:Visibility.Collapsed;
        if(_pinnedHost.Visibility!=visibility)_pinnedHost.Visibility=visibility;
    }

}
