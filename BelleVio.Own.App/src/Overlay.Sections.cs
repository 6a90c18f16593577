/*
 * Builds the overlay's individual sections: a one-line mini mode, the target header with a health
 * bar, possible-loot listings, and a timers block covering scheduled events, EU bosses, field
 * bosses and user-defined boss intervals. Each Add method appends WPF elements to _content (mini
 * mode) or to _sink, reading its state from _app. Button callbacks change _app or its settings,
 * and several then call _app.Refresh. ApplyMini and ApplySize share the height logic between
 * content-driven mini sizing and the stored OverlayHeight. Field-boss rows register callbacks in
 * _timerDetails so their relative times can be redrawn for a new timestamp without rebuilding the
 * panel.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;

namespace BelleVio.Own.App;

public sealed partial class Overlay : HudWindow
{
    /// <summary>
    /// Switches the window between mini and full sizing. The early return makes a repeat call in
    /// the same mode do nothing, so the height is not reset from settings on every call.
    /// </summary>
    void ApplyMini(bool mini)
    {
        if(mini==_miniSized) return;
        _miniSized=mini;
        MinHeight=mini?40:160;
        // MinHeight is set before this step, so the clamp uses the new minimum. Mini mode lets WPF
        // fit the height to the single line. Leaving mini restores manual sizing with the saved
        // height clamped to [MinHeight, MaxHeight], so a saved 120 becomes 160.
        if(mini) SizeToContent=SizeToContent.Height; else{SizeToContent=SizeToContent.Manual; Height=Math.Clamp(_app.Settings.OverlayHeight,MinHeight,MaxHeight);}
        _scroll.VerticalScrollBarVisibility=mini?ScrollBarVisibility.Disabled:ScrollBarVisibility.Auto;
    }
    /// <summary>
    /// Both sizes are clamped and stored. The height is always clamped to 160..MaxHeight, so a
    /// requested 100 is stored as 160. It is applied to the window only outside mini mode; while
    /// mini, the stored value takes effect when ApplyMini leaves mini mode.
    /// </summary>
    public void ApplySize(double width,double height){Width=Math.Clamp(width,MinWidth,MaxWidth);_app.Settings.OverlayWidth=Width;_app.Settings.OverlayHeight=Math.Clamp(height,160,MaxHeight);if(!_miniSized)Height=_app.Settings.OverlayHeight;}
    void AddMini(){
        var line=new Grid{Cursor=Cursors.SizeAll,ToolTip=Tr.T("Мини-режим · перетащите строку · ")+HotkeyHelp};
        // Four columns: emblem, label, mode button, hide button. Only column 1 is Star-sized, so
        // the label takes all spare width and the buttons stay at their natural size.
        for(int i=0;i<4;i++)line.ColumnDefinitions.Add(new(){Width=i==1?new GridLength(1,GridUnitType.Star):GridLength.Auto});
        line.Children.Add(DarkFantasyHud.Emblem(15));
        // The label starts empty and is kept in _miniText so its text can be set after the line is
        // built.
        var label=_miniText=DarkFantasyHud.Text("",14,null);label.FontWeight=FontWeights.SemiBold;label.Margin=new(8,0,6,0);Grid.SetColumn(label,1);line.Children.Add(label);
        var mode=HeaderButton(Tr.T("Мини"),CycleLayout,Tr.T("Сменить режим оверлея · ")+Key(HotkeyAction.Layout),Tr.T("Сменить режим оверлея"));mode.FontSize=11;Grid.SetColumn(mode,2);line.Children.Add(mode);
        var hide=HeaderButton("−",()=>{Hide();_app.Refresh();},Tr.T("Скрыть · ")+Key(HotkeyAction.Hide),Tr.T("Скрыть оверлей"));Grid.SetColumn(hide,3);line.Children.Add(hide);
        // A drag starts only when the overlay is unlocked, the press did not land inside a button,
        // and the left button is actually down. The button check keeps clicks on Mini and − from
        // turning into drags. DragMove returns once the mouse is released, so SavePlacement
        // records the final position.
        line.MouseLeftButtonDown+=(_,e)=>{if(Locked||FindButton(e.OriginalSource as DependencyObject)!=null||e.ButtonState!=MouseButtonState.Pressed)return;DragMove();SavePlacement();};
        _content.Children.Add(line);
        if(Locked)_content.Children.Add(DarkFantasyHud.Text(Tr.T("Клики проходят в игру · ")+Key(HotkeyAction.Lock)+Tr.T(" — снять"),11,DarkFantasyHud.Gold));
    }
    /// <summary>
    /// Looks for the user's own participant among the visible rows for the current metric. The unit
    /// reads HPS only for MeterMetric.Hps and DPS for every other metric.
    /// </summary>
    string MiniLine(CombatView view)
    {
        var unit=_app.Metric==MeterMetric.Hps?"HPS":"DPS";
        var rows=RowSelection.Visible(RowSelection.Project(view,_app.Metric));
        // "Live" means the fight has no Finished time and the view is not an archive; only then is
        // the recent rate appended.
        var live=view.Finished==null&&!IsArchive;
        var own=rows.FirstOrDefault(r=>r.Participant.IsOwn);
        if(own!=null)return $"#{own.Rank} · {RowSelection.Short(own.Participant.Dps)} {unit}"+(live?Tr.T(" · сейчас ")+RowSelection.Short(own.Participant.RecentDps):"")+" · "+Ui.Duration(view.Elapsed);
        // Without an own row, the group's total rate is shown if the view has any activity.
        // Otherwise the capture headline stands in.
        return view.HasActivity?Tr.F("Группа · {0} {1} · {2}",RowSelection.Short(RowSelection.Rate(view,_app.Metric)),unit,Ui.Duration(view.Elapsed)):_app.CaptureHeadline;
    }
    /// <summary>
    /// The name and info texts start empty and are kept in _targetText and _targetInfo to be filled
    /// later. The focus toggle appears only for non-archive views.
    /// </summary>
    void AddTarget(CombatView view,bool separator=true)
    {
        if(separator)_sink.Children.Add(Separator());
        var grid=new Grid();grid.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});grid.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        var name=_targetText=DarkFantasyHud.Text("",13);grid.Children.Add(name);
        var info=_targetInfo=DarkFantasyHud.Text("",12,DarkFantasyHud.Gold);info.Margin=new(6,0,4,0);
        info.ToolTip=Tr.T("HP цели, оценка времени до убийства по текущему DPS группы и ваш лимит боя для этого NPC (задаётся в разделе «Бой»).");
        Grid.SetColumn(info,1);grid.Children.Add(info);
        if(!IsArchive){
            // The caption, tooltip and colour all reflect the current FocusTarget, and a click
            // flips it.
            var focus=SmallButton(_app.FocusTarget?Tr.T("◎ цель"):"◎",()=>_app.FocusTarget=!_app.FocusTarget,_app.FocusTarget?Tr.T("Считается только урон по текущей цели. Нажмите, чтобы считать весь урон."):Tr.T("Только цель: DPS только по текущей цели (босс), без аддов."),!_app.FocusTarget);
            focus.Foreground=_app.FocusTarget?DarkFantasyHud.Gold:DarkFantasyHud.Muted;Grid.SetColumn(focus,2);grid.Children.Add(focus);
        }
        _sink.Children.Add(grid);
        // Matching Health first guarantees view.Target is non-null for the MaximumHealth read.
        // Requiring maximum > 0 means no bar is drawn when there is no usable range.
        if(view.Target?.Health is {} health&&view.Target.MaximumHealth is {} maximum&&maximum>0){
            _targetHealth=new(){Style=(Style)DarkFantasyHud.Theme["HudHealth"],Height=6,Maximum=maximum,Value=health,Foreground=DarkFantasyHud.Gold,Background=DarkFantasyHud.Track,Margin=new(0,5,0,2),ToolTip=$"HP {health:N0} / {maximum:N0}"};
            _sink.Children.Add(_targetHealth);
        }
    }
    /// <summary>
    /// Handles three cases in order. With no chosen profile but some variants, each variant is
    /// listed. With neither, a single link to the loot controls is shown. With a profile, its title
    /// and summary are shown.
    /// </summary>
    void AddLoot()
    {
        var profile=_app.Loot;var variants=_app.LootVariants;
        if(profile==null&&variants.Count>0){
            _sink.Children.Add(DarkFantasyHud.Text(Tr.T("Возможная добыча · отдельные профили"),12,DarkFantasyHud.Muted));
            _sink.Children.Add(Wrapped(Tr.T("Игровой уровень неизвестен. Справочник · не полученные предметы."),DarkFantasyHud.Muted));
            foreach(var variant in variants){
                var text=variant.Monster.Name+Tr.T(" · ур. ")+variant.Monster.Level+Tr.T(" · справочник");
                // Variants with a profile become a link that loads that exact NPC id and level.
                // Variants without one show a muted name and a notice in the tooltip.
                if(variant.Profile is{} exact){
                    var open=DarkFantasyHud.Button(text+" →",()=>_app.LoadLoot(exact.Monster.Id,exact.Monster.Level));open.FontSize=12;open.MinHeight=24;open.Padding=new(0);open.Background=Brushes.Transparent;open.BorderThickness=new(0);open.HorizontalAlignment=HorizontalAlignment.Left;open.ToolTip=Tr.T("Оставить этот профиль в превью. Игровой уровень не меняется.\nNPC ID ")+exact.Monster.Id+"\n"+exact.Source+"\n"+exact.Caveat;_sink.Children.Add(open);AddLootSummary(exact);
                }else{
                    _sink.Children.Add(DarkFantasyHud.Text(text,12,DarkFantasyHud.Muted));
                    var unavailable=DarkFantasyHud.Text(Tr.T("Профиль недоступен"),11,DarkFantasyHud.Gold);unavailable.ToolTip=variant.Notice;_sink.Children.Add(unavailable);
                }
            }
            // When more variants exist than are listed, the button names the remainder, e.g.
            // LootVariantCount 7 with 3 listed shows 4.
            if(_app.LootVariantCount>variants.Count){
                var more=DarkFantasyHud.Button(Tr.T("Ещё ")+(_app.LootVariantCount-variants.Count)+Tr.T(" профилей · Добыча →"),()=>_app.OpenControls(Tr.T("Добыча")));more.FontSize=11;more.MinHeight=22;_sink.Children.Add(more);
            }
            return;
        }
        if(profile==null){
            var open=DarkFantasyHud.Button(Tr.T("Добыча · ")+_app.LootCaption+" →",()=>_app.OpenControls(Tr.T("Добыча")));
            open.FontSize=11;open.MinHeight=22;open.Padding=new(0);open.Background=Brushes.Transparent;open.BorderThickness=new(0);open.HorizontalAlignment=HorizontalAlignment.Left;
            // The "database loaded" line is prefixed only when a catalog is present; DataNotice
            // always follows.
            open.ToolTip=(_app.Catalog!=null?Tr.T("База загружена. Поиск NPC доступен в разделе «Добыча».\n"):"")+_app.DataNotice;
            _sink.Children.Add(open);
            return;
        }
        var title=DarkFantasyHud.Text(Tr.T("Возможная добыча · ")+profile.Monster.Name+Tr.T(" · ур. ")+profile.Monster.Level,12,DarkFantasyHud.Gold);title.ToolTip="NPC ID "+profile.Monster.Id+"\n"+profile.Source+"\n"+profile.Caveat;_sink.Children.Add(title);
        _sink.Children.Add(DarkFantasyHud.Text(Tr.T("Справочник NPC · не полученные предметы"),11,DarkFantasyHud.Muted));
        AddLootSummary(profile);
    }
    /// <summary>
    /// Formats the drop's minimum and maximum percentages through ChanceText.
    /// </summary>
    public static string Chance(LootDrop item)=>ChanceText.Format(item.MinimumPercent,item.MaximumPercent);
    /// <summary>
    /// When framed, a separator is added and the stack is wrapped in a bordered section; otherwise
    /// the bare stack goes into _sink. TimersExpanded controls how many rows each list shows: 4 or
    /// 2 for events and field bosses, 4 or 1 for EU and own bosses.
    /// </summary>
    void AddTimers(bool framed=true)
    {
        if(framed)_sink.Children.Add(Separator());
        var stack=new StackPanel();
        var headRow=new Grid();headRow.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star)});headRow.ColumnDefinitions.Add(new(){Width=GridLength.Auto});
        // Clicking the header flips TimersExpanded, saves the settings and refreshes, so the row
        // limits above change on the rebuild.
        var head=DarkFantasyHud.Button((_app.Settings.TimersExpanded?"▾":"▸")+Tr.T(" События и боссы"),()=>{_app.Settings.TimersExpanded=!_app.Settings.TimersExpanded;_app.SaveSettings();_app.Refresh();});head.Background=Brushes.Transparent;head.BorderThickness=new(0);head.Padding=new(0);head.MinHeight=20;head.HorizontalAlignment=HorizontalAlignment.Left;
        headRow.Children.Add(head);
        var settings=DarkFantasyHud.Button(Tr.T("Настроить"),()=>_app.OpenControls(Tr.T("События")));settings.Padding=new(5,1,5,1);settings.FontSize=11;settings.MinHeight=22;settings.ToolTip=_app.ReminderSummary;Grid.SetColumn(settings,1);headRow.Children.Add(settings);
        stack.Children.Add(headRow);
        // The last batch of reminders stays in the part until the next one.
        if(_app.LastAlert is{} alert)stack.Children.Add(Wrapped(alert,DarkFantasyHud.Gold));
        var schedule=_app.Upcoming();
        // Upcoming is split into ordinary events and bosses by Rule.IsBoss, so each entry lands in
        // exactly one list.
        var events=schedule.Where(value=>!value.Rule.IsBoss).ToArray();
        foreach(var(rule,due) in events.Take(_app.Settings.TimersExpanded?4:2)){
            // The row title keeps only the text before the first '·', so "Name · detail" shows
            // "Name". The toggle tuple carries the current Enabled flag and an action that flips
            // it while keeping LeadMinutes.
            stack.Children.Add(TimerRow(rule.Name.Split('·')[0].Trim(),due.ToLocalTime().ToString("HH:mm")+Tr.T(" местное"),due,false,rule.Name+"\n"+_app.ReminderNotice+Tr.T("\nЧасовой пояс расписания: ")+rule.TimeZoneId,(rule.Enabled,()=>_app.ConfigureReminderAlert(rule,!rule.Enabled,rule.LeadMinutes))));
        }
        if(events.Length==0)stack.Children.Add(Wrapped(Tr.T("Расписание событий недоступно."),DarkFantasyHud.Muted));
        // The EU heading and its empty-schedule message appear only when ShowEuBossCalendar is
        // set.
        if(_app.ShowEuBossCalendar)stack.Children.Add(DarkFantasyHud.Text(Tr.T("Боссы EU · по расписанию"),12,DarkFantasyHud.Gold));
        var bosses=schedule.Where(value=>value.Rule.IsBoss).ToArray();
        foreach(var(rule,due) in bosses.Take(_app.Settings.TimersExpanded?4:1)){
            stack.Children.Add(TimerRow(rule.Name.Split('·')[0].Trim(),due.ToLocalTime().ToString("dd.MM HH:mm")+Tr.T(" местное"),due,true,Tr.T("Календарь EU; появление босса не подтверждено.\n")+_app.ReminderNotice+Tr.T("\nЧасовой пояс расписания: ")+rule.TimeZoneId,(rule.Enabled,()=>_app.ConfigureReminderAlert(rule,!rule.Enabled,rule.LeadMinutes))));
        }
        if(bosses.Length==0&&_app.ShowEuBossCalendar)stack.Children.Add(Wrapped(Tr.T("Расписание боссов EU недоступно."),DarkFantasyHud.Muted));
        AddFieldBosses(stack);
        // Own-interval forecasts get a heading only when there are any. Their rows pass a null
        // toggle, so they have no enable switch.
        var ownBosses=_app.UpcomingBosses();
        if(ownBosses.Length>0){
            stack.Children.Add(DarkFantasyHud.Text(Tr.T("Свои интервалы · прогноз"),11,DarkFantasyHud.Muted));
        }
        foreach(var value in ownBosses.Take(_app.Settings.TimersExpanded?4:1)){
            stack.Children.Add(TimerRow(value.Rule.Name,Tr.T("Босс · прогноз на ")+value.RespawnsAt.ToLocalTime().ToString("dd.MM HH:mm"),value.RespawnsAt,true,Tr.T("Прогноз по вашему интервалу после отметки смерти. Появление босса не подтверждено."),null));
        }
        if(!framed){_sink.Children.Add(stack);return;}
        var section=new Border{Background=DarkFantasyHud.Surface,BorderBrush=DarkFantasyHud.Edge,BorderThickness=new(1),CornerRadius=new(8),Padding=new(8,5,8,7),Child=stack};_sink.Children.Add(section);
    }
    void AddLootButton()
    {
        if(_app.Loot is{} profile){
            var open=SmallButton(Tr.T("Возможная добыча · ")+profile.Drops.Count+Tr.T(" предметов"),()=>LootDetails(profile),Tr.T("Таблица рядом с оверлеем: иконка, редкость, шанс, сортировка и фильтр"),false);
            open.HorizontalAlignment=HorizontalAlignment.Left;open.Margin=new(0,6,0,0);_sink.Children.Add(open);
            return;
        }
        if(_app.LootVariants.Count>0){
            var open=SmallButton(Tr.T("Возможная добыча · отдельные профили"),()=>_app.OpenControls(Tr.T("Добыча")),Tr.T("Добыча"),false);open.HorizontalAlignment=HorizontalAlignment.Left;open.Margin=new(0,6,0,0);_sink.Children.Add(open);
        }
    }
    /// <summary>
    /// Always adds the field-boss heading, with the server name when one is active. Without a
    /// snapshot only the feed notice follows.
    /// </summary>
    void AddFieldBosses(StackPanel panel)
    {
        var server=_app.ActiveBossFeedServer;
        panel.Children.Add(DarkFantasyHud.Text(Tr.T("Полевые боссы")+(server==null?"":" · "+server.Name),12,DarkFantasyHud.Gold));
        var snapshot=_app.FieldBossSnapshot;
        if(snapshot==null){
            panel.Children.Add(Wrapped(_app.BossFeedNotice,DarkFantasyHud.Muted));
            return;
        }
        // serverNow is the feed's server clock derived from the snapshot, so countdowns are
        // measured against server time rather than the local clock.
        var now=DateTimeOffset.UtcNow;var serverNow=BossFeedAlerts.ServerTime(snapshot,now);
        var upcoming=_app.UpcomingFieldBosses(now).Take(_app.Settings.TimersExpanded?4:2).ToArray();
        foreach(var boss in upcoming){
            var observed=BossFeedAlerts.ObservationAt(boss);var fresh=BossFeedAlerts.IsObservationFresh(snapshot,boss,now);
            // FieldBossSnapshot is only set while it belongs to the active server, so server is not
            // null here.
            var note=snapshot.Source+Tr.T("\nСервер: ")+server.Name+Tr.T(" · канал не подтверждён.\n")+(boss.Estimated?Tr.T("Приблизительный прогноз источника."):Tr.T("Ожидаемое время из отчёта источника.")) +Tr.T("\nЗагрузка: ")+snapshot.FetchedAt.ToLocalTime().ToString("HH:mm:ss")+(observed==null?Tr.T("\nВремя отметки неизвестно."):Tr.T("\nОтметка: ")+observed.Value.ToLocalTime().ToString("dd.MM HH:mm:ss"));
            // A countdown row is built when the boss is not reported up and has an expected time.
            // The caption is a local function passed to TimerRow so it can be redrawn for a later
            // timestamp. A fresh estimate shows time remaining; a fresh exact report shows the
            // local clock time. A stale entry shows the observation time with an "old" prefix, and
            // that part is empty when the observation time is unknown.
            if(boss.State!="up"&&boss.ExpectedAt is{} due){
                string caption(DateTimeOffset timestamp)=>fresh
                    ? boss.Estimated ? Tr.T("Ожид. появление · ")+Ui.Duration(due-BossFeedAlerts.ServerTime(snapshot,timestamp)) : Tr.T("След. отметка · ")+due.ToLocalTime().ToString("dd.MM HH:mm")
                    : (boss.Estimated ? Tr.T("Старый прогноз · ") : Tr.T("Старая отметка · "))+observed?.ToLocalTime().ToString("dd.MM HH:mm");
                panel.Children.Add(TimerRow(boss.Name,caption(now),due,true,note,null,due-serverNow,boss.Estimated,caption));
            } else {
                // Covers bosses reported up and bosses with no expected time. The "ago" part is
                // added only when an observation time exists.
                var state=boss.State=="up"?Tr.T("Сообщалось о появлении"):Tr.T("Нет времени появления");
                var report=Wrapped("",DarkFantasyHud.Muted);report.ToolTip=note;
                void refresh(DateTimeOffset timestamp){report.Inlines.Clear();report.Inlines.Add(new Run(boss.Name+Tr.T(" · ")){Foreground=DarkFantasyHud.Ink});report.Inlines.Add(new Run(state+(observed==null?"":Tr.T(" · ")+Ui.Duration(timestamp-observed.Value)+Tr.T(" назад"))){Foreground=DarkFantasyHud.Muted});}
                // The refresh callback is drawn once now and also stored in _timerDetails, so the
                // elapsed time can be updated without rebuilding the panel.
                refresh(now);_timerDetails.Add(refresh);panel.Children.Add(report);
            }
        }
        // An empty list means the snapshot has no upcoming entries for this server.
        if(upcoming.Length==0)panel.Children.Add(Wrapped(Tr.T("В источнике ещё нет отметок этого сервера."),DarkFantasyHud.Muted));
    }
}
