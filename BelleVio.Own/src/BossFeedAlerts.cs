/*
 * Turns periodic boss-feed snapshots into reminders at a lead time and one minute before each
 * expected spawn. Poll rejects stale snapshots and snapshots older than the last poll or that
 * server's highest seen clock. It extrapolates server time, then updates a per-server-and-boss
 * state holding the current death cycle and which reminders fired. States and high-water times
 * persist between polls, can be seeded or copied, and are capped at 1024.
 */
namespace BelleVio.Own;

/// <summary>
/// CycleAt marks the current death cycle and goes into reminder ids; the Handled flags stop a
/// reminder firing twice in that cycle.
/// </summary>
public sealed record BossFeedAlertState(string ServerKey,string BossKey,DateTimeOffset CycleAt,DateTimeOffset? KilledAt,DateTimeOffset? ExpectedAt,bool WasDead,bool LeadHandled=false,bool OneMinuteHandled=false,DateTimeOffset UpdatedAt=default,DateTimeOffset LastServerTime=default);

public sealed class BossFeedAlerts
{
 public const int MaximumStates=1024;
 readonly Dictionary<(string Server,string Boss),BossFeedAlertState> _states=[];readonly Dictionary<string,DateTimeOffset> _serverHighWater=new(StringComparer.Ordinal);DateTimeOffset? _lastPoll;public IReadOnlyList<BossFeedAlertState> States=>_states.Values.OrderBy(s=>s.ServerKey,StringComparer.Ordinal).ThenBy(s=>s.BossKey,StringComparer.Ordinal).ToArray();
 /// <summary>
 /// Taking 1025 items makes an oversized input fail at the 1025th without reading further; each
 /// server's high-water mark starts at its latest LastServerTime.
 /// </summary>
 public BossFeedAlerts(IEnumerable<BossFeedAlertState>? states=null){if(states==null)return;foreach(var s in states.Take(1025)){if(!IsValidState(s)||_states.Count==MaximumStates||!_states.TryAdd((s.ServerKey,s.BossKey),s))throw new ArgumentException("Invalid, duplicate, or excessive boss alert states.",nameof(states));if(!_serverHighWater.TryGetValue(s.ServerKey,out var seen)||s.LastServerTime>seen)_serverHighWater[s.ServerKey]=s.LastServerTime;}}
 public BossFeedAlerts Copy(){var copy=new BossFeedAlerts(States){_lastPoll=_lastPoll};foreach(var v in _serverHighWater)copy._serverHighWater[v.Key]=v.Value;return copy;}
 public static bool IsValidState(BossFeedAlertState state)=>state!=null&&ValidKey(state.ServerKey)&&ValidKey(state.BossKey)&&state.CycleAt<=state.LastServerTime&&(state.KilledAt is not {} k||k<=state.LastServerTime);
 static bool ValidKey(string key)=>!string.IsNullOrWhiteSpace(key)&&key.Length<=128;
 public static bool IsFresh(BossFeedSnapshot snapshot,DateTimeOffset now)=>now>=snapshot.FetchedAt&&now-snapshot.FetchedAt<=TimeSpan.FromMinutes(2);
 /// <summary>
 /// Adds local time elapsed since fetch: ServerNow 12:00:00 fetched 30 s ago gives 12:00:30;
 /// overflow throws, and callers reject on that.
 /// </summary>
 public static DateTimeOffset ServerTime(BossFeedSnapshot snapshot,DateTimeOffset now)=>snapshot.ServerNow+(now-snapshot.FetchedAt);
 public static DateTimeOffset? ObservationAt(BossFeedObservation boss)=>new[]{boss.ReportAt,boss.KilledAt,boss.LastSeenAlive}.Max();
 public static bool IsObservationFresh(BossFeedSnapshot snapshot,BossFeedObservation boss,DateTimeOffset now)
 {
  // The age limit is one hour unless kill and expected times give a cycle up to two days; then it
  // is the cycle plus five minutes, clamped to one hour to two days, so a 3 h cycle allows 3 h 5
  // min.
  if(!IsFresh(snapshot,now)||ObservationAt(boss) is not {} observed)return false;DateTimeOffset serverNow;try{serverNow=ServerTime(snapshot,now);}catch(ArgumentOutOfRangeException){return false;}var ageLimit=TimeSpan.FromHours(1);if(boss.KilledAt is {} killed&&boss.ExpectedAt is {} expected){var cycle=expected-killed;if(cycle<=TimeSpan.Zero||cycle>TimeSpan.FromDays(2))return false;ageLimit=TimeSpan.FromTicks(Math.Clamp((cycle+TimeSpan.FromMinutes(5)).Ticks,TimeSpan.FromHours(1).Ticks,TimeSpan.FromDays(2).Ticks));}
  return observed-serverNow<=TimeSpan.FromMinutes(2)&&serverNow-observed<=ageLimit;
 }
 public DueReminder[] Poll(BossFeedSnapshot snapshot,DateTimeOffset now,bool enabled,int leadMinutes=5)
 {
  ArgumentNullException.ThrowIfNull(snapshot);if(leadMinutes<0||leadMinutes>30)throw new ArgumentOutOfRangeException(nameof(leadMinutes));
  // Disabled or stale polls return before validation, so bad snapshots throw only when enabled.
  if(!enabled||!IsFresh(snapshot,now)||_lastPoll is {} last&&now<last)return[];if(!ValidKey(snapshot.ServerKey)||snapshot.Bosses==null||snapshot.Bosses.Count>128)throw new ArgumentException("Invalid boss snapshot.",nameof(snapshot));DateTimeOffset serverNow;try{serverNow=ServerTime(snapshot,now);}catch(ArgumentOutOfRangeException){return[];}if(_serverHighWater.TryGetValue(snapshot.ServerKey,out var seenTime)&&serverNow<seenTime||!_serverHighWater.ContainsKey(snapshot.ServerKey)&&_serverHighWater.Count==MaximumStates)return[];_lastPoll=now;_serverHighWater[snapshot.ServerKey]=serverNow;var due=new List<DueReminder>();
  foreach(var boss in snapshot.Bosses)
  {
   if(boss is null||!ValidKey(boss.Key)||boss.KilledAt is {} skipKilled&&skipKilled>serverNow||!IsObservationFresh(snapshot,boss,now))continue;
   var key=(snapshot.ServerKey,boss.Key);_states.TryGetValue(key,out var old);
   // Up only clears WasDead on an existing state, so the next dead report starts a new cycle.
   if(boss.State=="up")
   {if(old is {WasDead:true})_states[key]=old with{WasDead=false,UpdatedAt=now,LastServerTime=serverNow};continue;}
   if(boss.State!="dead"||boss.ExpectedAt is not {} startsUtc)continue;
   // A kill later than the known kill, or than CycleAt if none is known, starts a new cycle; an
   // earlier kill is an outdated report and is skipped.
   var respawned=old!=null&&boss.KilledAt is {} killed&&(old.KilledAt is {} known?killed>known:killed>old.CycleAt);
   if(old?.KilledAt is {} priorKilled&&boss.KilledAt is {} reportedKilled&&reportedKilled<priorKilled){continue;}
   var state=old is not {WasDead:true}||respawned?new BossFeedAlertState(snapshot.ServerKey,boss.Key,boss.KilledAt??serverNow,boss.KilledAt,startsUtc,true,false,false,now,serverNow):old with{KilledAt=boss.KilledAt??old.KilledAt,ExpectedAt=startsUtc};
   // Returns true once the signal time has passed even if it is outside the window and nothing is
   // queued, so late polls never replay missed reminders.
   bool Handle(int seconds,bool handled)
   {if(handled||!ReminderPhases.TrySignal(startsUtc,seconds,out var signalAt)||signalAt>serverNow)return handled;if(ReminderPhases.InWindow(signalAt,serverNow))due.Add(new(snapshot.ServerKey+":"+boss.Key+":"+state.CycleAt.UtcTicks.ToString(),(boss.Estimated?"Расчётное появление · ":"Ожидаемое появление · ")+boss.Name,startsUtc,"Aion2Timers · "+snapshot.ServerKey+(boss.Estimated?" · оценка источника":" · отчёт источника"),seconds));return true;}
   // When the table is full, new bosses are skipped but tracked ones still update.
   if(old==null&&_states.Count==MaximumStates)continue;
   // Record equality skips unchanged writes, so UpdatedAt is left as it was.
   var lead=Handle(leadMinutes*60,state.LeadHandled);var oneMinute=Handle(ReminderPhases.OneMinuteSeconds,state.OneMinuteHandled);state=state with{LeadHandled=lead,OneMinuteHandled=oneMinute};if(state!=old)_states[key]=state with{UpdatedAt=now,LastServerTime=serverNow};
  }
  // For equal start times, the lead reminder precedes the one-minute one.
  return due.OrderBy(item=>item.StartsAt).ThenByDescending(item=>item.LeadSeconds).ToArray();
 }
}
public sealed record BossFeedServer(string Key,string Name,string Region,int GameId);
public sealed record BossFeedDefinition(string Key,string Name,int[] NpcIds);
