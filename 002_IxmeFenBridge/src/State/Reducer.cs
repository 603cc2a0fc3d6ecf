/*
 * Folds a stream of game telemetry datagrams into a running per-car and per-session model, then
 * turns that model into outgoing snapshots. OnDatagram reads the header first. It resets
 * everything when the session uid or session type changes, and it notices time rewinds before
 * dispatching on the packet id. Most packets just replace the latest rows; lap data, session
 * history and event packets also feed derived history such as completed laps, sector bests, pit
 * visits, line crossings and event tallies. BuildSnapshot reads that state but also changes it: it
 * drains buffered trace samples, extends tyre stints and updates best laps, so each call has side
 * effects. The class does no locking of its own.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using IxmeFen.Bridge.Parsing;

namespace IxmeFen.Bridge.State;

// Maintains the live world in packet-delivery order and projects it into the versioned PublishState.
public sealed class Reducer
{
    /// <summary>
    /// Zero means no uid has been seen yet. Once set, it is compared with each header's uid to
    /// detect a new session.
    /// </summary>
    private ulong _sessionUid;
    /// <summary>
    /// Set from the participants packet and clamped to 1..CarCount, and zeroed on reset. Both
    /// builders use it as one bound on how many slots to walk.
    /// </summary>
    private int _numActiveCars;

    /// <summary>
    /// Replaced by a new layout whenever a header reports a different packet format or game year.
    /// </summary>
    private YearLayout _layout;
    public YearLayout Layout => _layout;
    public byte GameYear { get; private set; }

    /// <summary>
    /// Every per-car array here has 24 slots. Indexing them by row position or by CarCount relies
    /// on the layout never reporting more than 24 cars.
    /// </summary>
    private readonly string[] _names = new string[24];
    private readonly int[] _numbers = new int[24];
    private readonly int[] _teams = new int[24];
    private readonly List<string>[] _liveryColours = Enumerable.Range(0, 24).Select(_ => new List<string>()).ToArray();
    private int _playerCarIndex;
    /// <summary>
    /// Latest lap rows. They are replaced only after a whole lap packet has been processed, so
    /// during TrackDerived they still hold the previous packet's rows and serve as the "before"
    /// side of lap-completion detection.
    /// </summary>
    private LapRow[]? _laps;
    private TelemetryRow[]? _tel;
    private Telemetry2Row[]? _tel2;
    private MotionRow[]? _motion;
    private StatusRow[]? _status;
    private DamageRow[]? _damage;
    private FinalClassificationRow[]? _finalClassification;
    private TimeTrialPacket? _timeTrial;
    /// <summary>
    /// Trace samples gathered from motion packets between snapshots. Each car keeps at most 24, and
    /// BuildSnapshot empties the list once it has published them.
    /// </summary>
    private readonly List<TrackSample>[] _pendingTrace = Enumerable.Range(0, 24).Select(_ => new List<TrackSample>()).ToArray();
    /// <summary>
    /// NaN means no earlier sample for the car, so the distance check is skipped and the first
    /// finite position is always recorded.
    /// </summary>
    private readonly double[] _lastTraceX = Enumerable.Repeat(double.NaN, 24).ToArray();
    private readonly double[] _lastTraceZ = Enumerable.Repeat(double.NaN, 24).ToArray();
    /// <summary>
    /// Learned lap fractions where sector 2 and sector 3 begin. Each stays NaN until a sector
    /// change is seen, and the pair is published only when both are finite.
    /// </summary>
    private readonly double[] _sectorStartsPct = [double.NaN, double.NaN];
    /// <summary>
    /// -1 marks that no sector has been seen yet, so the first row can never count as a sector
    /// transition.
    /// </summary>
    private readonly int[] _lastSectorIdx = Enumerable.Repeat(-1, 24).ToArray();
    private List<int[]>? _lapPositions;
    private readonly List<TyreSetRow>[] _tyreSets = Enumerable.Range(0, 24).Select(_ => new List<TyreSetRow>()).ToArray();
    /// <summary>
    /// Session times at which each car crossed the line, as detected from the drop in current lap
    /// time. Gap computation pairs these lists by index, so all cars are trimmed together.
    /// </summary>
    private readonly List<double>[] _crossHistory = Enumerable.Range(0, 24).Select(_ => new List<double>()).ToArray();
    /// <summary>
    /// Indexed as car * 3 + sector, which gives 72 slots for 24 cars; 0 means no best yet.
    /// </summary>
    private readonly long[] _pbSector = new long[72];           // personal-best per sector, per car
    /// <summary>
    /// Reset to 0 at each lap completion, so a sector time that repeats the previous lap's value
    /// still counts as new on the next lap.
    /// </summary>
    private readonly long[] _lastSeenS1 = new long[24];         // most recent S1 to detect new sectors
    private readonly long[] _lastSeenS2 = new long[24];
    /// <summary>
    /// Sector times shown for each car, laid out car * 3 + sector. They hold the last completed
    /// lap's three sectors until a new S1 arrives, which then clears S2 and S3.
    /// </summary>
    private readonly long[] _heldCompletedSectors = new long[72];
    private readonly int[] _lastPosition = new int[24];      // for overtake counting
    /// <summary>
    /// Overtakes come from OVTK events for 2023+ formats and from position gains for older ones.
    /// The two paths never mix, because each checks the format.
    /// </summary>
    private readonly int[] _overtakes = new int[24];
    private readonly int[] _collisions = new int[24];
    private readonly double[] _fastestSpeedKph = new double[24];
    private readonly string[] _lastInfraction = new string[24];
    private readonly string[] _lastInfractionSeverity = new string[24];
    /// <summary>
    /// Starts at 0, so the first penalty event for a driver is always stored, as long as its
    /// priority is not negative.
    /// </summary>
    private readonly int[] _lastInfractionPriority = new int[24];
    /// <summary>
    /// Newest-first list of events. _eventSessionTimes holds each event's session time at the same
    /// index, so both lists must always be inserted into and removed from together.
    /// </summary>
    private readonly List<RcEvent> _events = [];
    private readonly List<float> _eventSessionTimes = [];
    private readonly List<TyreStint>[] _stints = Enumerable.Range(0, 24).Select(_ => new List<TyreStint>()).ToArray();
    private readonly List<DriverLap>[] _lapHistory = Enumerable.Range(0, 24).Select(_ => new List<DriverLap>()).ToArray();
    /// <summary>
    /// Fuel and average wear at the previous lap completion. They stay NaN until the first
    /// completion, so the first recorded lap carries no fuel burn or wear increase.
    /// </summary>
    private readonly double[] _fuelAtLastCrossing = Enumerable.Repeat(double.NaN, 24).ToArray();
    private readonly double[] _wearAtLastCrossing = Enumerable.Repeat(double.NaN, 24).ToArray();
    private readonly int[] _compoundAtLastCrossing = new int[24];
    /// <summary>
    /// Per-car pit lane visit. It opens when lap data shows a pit timer or pit status and closes
    /// when both clear. Finalized marks a closed visit whose times have not yet been attached to
    /// the history lap numbered EntryLap.
    /// </summary>
    private sealed class PitVisit
    {
        public bool Active;
        public bool Finalized;
        public bool Estimated;
        public bool PenaltyAtStop;
        public int EntryLap;
        public int LaneTimeMs;
        public int StopTimeMs;
        public float StartedAt;
    }
    /// <summary>
    /// Replaced with fresh instances on session reset and on flashback rather than cleared field by
    /// field.
    /// </summary>
    private PitVisit[] _pitVisits = Enumerable.Range(0, 24).Select(_ => new PitVisit()).ToArray();
    private SessionInfo? _session;                              // current session header
    /// <summary>
    /// Cleared on flashback, so the first row after a rewind has a previous value of 0 and cannot
    /// pass the crossing test's prev &gt; 5000 check.
    /// </summary>
    private readonly long[] _prevCur = new long[24];         // previous-cycle currentLapTime for crossing detect
    private readonly long[] _bestLap = new long[24];
    /// <summary>
    /// Set when a rewind is seen. The next lap packet prunes history to the new lap before any new
    /// data is applied, then clears the flag.
    /// </summary>
    private bool _flashbackPending;
    /// <summary>
    /// Flag derived from red-flag, chequered and restart events. When non-null it overrides the
    /// session packet's CurrentFlag in snapshots.
    /// </summary>
    private string? _eventFlag;

    /// <summary>
    /// Session type names indexed by the session type id. SessionTypeLabel picks one table by
    /// format: 2024 and later, 2020, or everything else.
    /// </summary>
    private static readonly string[] SessionTypes24 = ["Unknown", "P1", "P2", "P3", "Short P", "Q1", "Q2", "Q3", "OSQ", "SQ", "SS Q1", "SS Q2", "SS Q3", "SS OSQ", "SPRINT", "RACE", "RACE 2", "RACE 3", "TT"];
    private static readonly string[] SessionTypes20 = ["Unknown", "P1", "P2", "P3", "Short P", "Q1", "Q2", "Q3", "OSQ", "SQ", "RACE", "RACE 2", "TT"];
    private static readonly string[] SessionTypes21To23 = ["Unknown", "P1", "P2", "P3", "Short P", "Q1", "Q2", "Q3", "OSQ", "SQ", "RACE", "RACE 2", "RACE 3", "TT"];
    private static readonly string[] WeatherNames = ["Clear", "Light cloud", "Overcast", "Light rain", "Heavy rain", "Storm"];
    private int _startLights;              // lights lit: 0 off, 1..5
    private bool _lightsOut;
    /// <summary>
    /// Incremented once per snapshot, so consecutive PublishState values carry strictly increasing
    /// Seq numbers.
    /// </summary>
    private long _seq;

    /// <summary>
    /// Session time from the most recent accepted header. Rewind detection compares against it
    /// before it is overwritten.
    /// </summary>
    public float LastSessionTime { get; private set; }

    public Reducer(YearLayout layout, byte gameYear)
    {
        _layout = layout;
        GameYear = gameYear;
    }

    // Apply a UDP datagram. Returns false only when the header cannot be read.
    public bool OnDatagram(ReadOnlySpan<byte> data)
    {
        // A header that cannot be read leaves all state untouched.
        if (!PacketParser.TryReadHeader(data, out var h)) return false;

        // When the format or year differs, the layout is rebuilt from the header and this datagram
        // is otherwise ignored, though it still returns true. For example, with a 2023 layout, the
        // first 2024 datagram only switches the layout, and later 2024 datagrams are applied
        // normally. No other state is reset here.
        if (h.Format != _layout.Format || h.GameYear != GameYear)
        {
            _layout = new YearLayout(h.Format);
            GameYear = h.GameYear;
            return true;
        }

        // Both uids must be non-zero, so headers without a uid, or the first uid ever seen, never
        // trigger a reset.
        if (h.SessionUid != 0 && _sessionUid != 0 && h.SessionUid != _sessionUid)
            ResetForNewSession();
        // A backward jump of more than one second counts as a rewind. With LastSessionTime 120.0,
        // a header at 118.5 gives 119.5 < 120.0 and triggers a flashback, while 119.2 gives 120.2
        // and is treated as jitter.
        if (LastSessionTime > 0 && h.SessionTime + 1f < LastSessionTime)
            HandleFlashback(h.SessionTime);
        LastSessionTime = h.SessionTime;
        // Out-of-range indexes leave the previous player car index in place.
        if (h.PlayerCarIndex is >= 0 and < 24)
            _playerCarIndex = h.PlayerCarIndex;
        if (h.SessionUid != 0) _sessionUid = h.SessionUid;

        switch (h.PacketId)
        {
            case PacketIds.Motion:
                // Stored before sampling so that later snapshots see the same rows the trace was
                // built from.
                _motion = PacketParser.ReadMotion(_layout, data);
                CollectTraceSamples(_motion);
                break;

            case PacketIds.Session:
                // A change of session type under the same uid also resets all state. The reset
                // runs before the light state is copied, so a new session starts with the lights
                // off.
                var nextSession = PacketParser.ReadSession(_layout, data, h);
                if (_session is not null && nextSession.SessionTypeId != _session.SessionTypeId)
                    ResetForNewSession();
                nextSession.StartLights = _startLights;
                nextSession.LightsOut = _lightsOut;
                _session = nextSession;
                break;

            case PacketIds.LapData:
                // Sector values are cleaned first, so the implausible ones are never stored, held
                // or used for bests.
                var rows = PacketParser.ReadLapPacket(_layout, data);
                foreach (var row in rows)
                {
                    if (!IsPlausibleSector(row.S1Ms)) row.S1Ms = 0;
                    if (!IsPlausibleSector(row.S2Ms)) row.S2Ms = 0;
                }
                // Reconciliation must run before TrackDerived. Otherwise laps from the rewound
                // future would still be in history when new completions are appended. Because the
                // flashback set _laps to null, no lap completion can be recorded from this packet.
                if (_flashbackPending)
                {
                    ReconcileAfterFlashback(rows);
                    _flashbackPending = false;
                }
                // The row index is the car index everywhere in this class.
                for (int i = 0; i < rows.Count; i++)
                {
                    TrackDerived(i, rows[i], h.SessionTime);
                    LearnSectorStarts(i, rows[i]);
                }
                // Stored only after every row has been processed, so TrackDerived compared each
                // row with the previous packet's row for the same car.
                _laps = rows.ToArray();
                break;

            case PacketIds.Participants:
                var part = PacketParser.ReadParticipants(_layout, data);
                // A reported count of 0 becomes 1, and anything above the layout's car count is
                // capped to it.
                _numActiveCars = Math.Clamp(part.numCars, 1, _layout.CarCount);
                for (int i = 0; i < _layout.CarCount; i++)
                {
                    // Slots with an empty name keep the name, team, number and colours from
                    // earlier packets.
                    if (!string.IsNullOrEmpty(part.names[i]))
                    {
                        _names[i] = part.names[i]; _teams[i] = part.teams[i]; _numbers[i] = part.numbers[i];
                        _liveryColours[i] = part.colours[i];
                    }
                }
                break;

            case PacketIds.Telemetry:
                _tel = PacketParser.ReadTelemetry(_layout, data);
                break;

            case PacketIds.Telemetry2:
                _tel2 = PacketParser.ReadTelemetry2(_layout, data);
                break;

            case PacketIds.Status:
                _status = PacketParser.ReadStatus(_layout, data);
                // The legacy 2020 format carries the wear/damage payload inside the CarStatus
                // packet. Extract it from the same datagram so both feed the same damage rows.
                if (_layout.Format == 2020)
                    _damage = PacketParser.ReadLegacyDamage(_layout, data);
                break;

            case PacketIds.Damage:
                _damage = PacketParser.ReadDamage(_layout, data);
                break;

            case PacketIds.FinalClassification:
                _finalClassification = PacketParser.ReadFinalClassification(_layout, data);
                break;

            case PacketIds.SessionHistory:
                // Merges the game's own lap history for one car with the telemetry-derived fields
                // this class recorded when it saw each lap complete.
                var history = PacketParser.ReadSessionHistory(_layout, data);
                if (history is not null && history.CarIdx >= 0 && history.CarIdx < _layout.CarCount)
                {
                    // Relies on each lap number appearing at most once in the car's history,
                    // because ToDictionary throws on a duplicate key.
                    var telemetryByLap = _lapHistory[history.CarIdx].ToDictionary(lap => lap.Lap);
                    foreach (var historyLap in history.Laps)
                    {
                        // Laps this class never saw complete keep whatever the history packet
                        // carried and get no fuel, wear, ERS or pit details.
                        if (!telemetryByLap.TryGetValue(historyLap.Lap, out var observed)) continue;
                        // A compound from the history packet wins; the observed compound fills in
                        // only when the packet reports 0.
                        historyLap.CompoundVisual = historyLap.CompoundVisual != 0
                            ? historyLap.CompoundVisual
                            : observed.CompoundVisual;
                        historyLap.TyreAgeLaps = observed.TyreAgeLaps;
                        historyLap.PitLap = observed.PitLap;
                        historyLap.PitLaneTimeMs = observed.PitLaneTimeMs;
                        historyLap.PitStopTimeMs = observed.PitStopTimeMs;
                        historyLap.PitTimeEstimated = observed.PitTimeEstimated;
                        historyLap.PitPenaltyAtStop = observed.PitPenaltyAtStop;
                        historyLap.FuelBurnKg = observed.FuelBurnKg;
                        historyLap.TyreWearIncreasePct = observed.TyreWearIncreasePct;
                        historyLap.ErsDeployedMj = observed.ErsDeployedMj;
                        historyLap.ErsHarvestedMj = observed.ErsHarvestedMj;
                    }
                    // The packet's laps replace the stored list. Locally recorded laps that the
                    // packet does not contain are dropped, and the rest are ordered by lap number.
                    _lapHistory[history.CarIdx] = history.Laps.OrderBy(lap => lap.Lap).ToList();
                    _stints[history.CarIdx] = history.Stints;
                    // Best lap and sector bests can only be lowered here. Invalid laps never set a
                    // best lap or sector best, and zero or implausible sector values are skipped
                    // inside UpdateBestSector.
                    foreach (var historyLap in history.Laps)
                    {
                        if (historyLap.TimeMs > 0 && historyLap.Valid)
                        {
                            if (_bestLap[history.CarIdx] == 0 || historyLap.TimeMs < _bestLap[history.CarIdx])
                                _bestLap[history.CarIdx] = historyLap.TimeMs;
                        }
                        if (historyLap.Valid)
                        {
                            UpdateBestSector(history.CarIdx * 3, historyLap.S1Ms);
                            UpdateBestSector(history.CarIdx * 3 + 1, historyLap.S2Ms);
                            UpdateBestSector(history.CarIdx * 3 + 2, historyLap.S3Ms);
                        }
                    }
                }
                break;

            case PacketIds.TyreSets:
                var tyreSetPacket = PacketParser.ReadTyreSets(_layout, data);
                // Packets for car indexes outside the layout are ignored, and the stored sets for
                // that car are kept.
                if (tyreSetPacket.carIdx is >= 0 && tyreSetPacket.carIdx < _layout.CarCount)
                    _tyreSets[tyreSetPacket.carIdx] = tyreSetPacket.sets;
                break;

            case PacketIds.TimeTrial:
                _timeTrial = PacketParser.ReadTimeTrial(_layout, data);
                break;

            case PacketIds.LapPositions:
                _lapPositions = PacketParser.ReadLapPositions(_layout, data);
                break;

            case PacketIds.Event:
                // Driver names are passed in so the parser can build readable event text.
                var ev = PacketParser.ReadEvent(_layout, data, h, _names);
                if (ev is null) break;
                // An FLBK event triggers the same handling as a detected time rewind. If both fire
                // for one rewind, the second call skips the clearing block because the pending
                // flag is already set, but it still trims events and rebuilds the tallies.
                if (ev.Code == "FLBK") HandleFlashback(h.SessionTime);
                // Tally overtakes, collisions and speed-trap maxima per car from the event stream
                // (OVTK: one driver passed another; COLL: collision; SPTP: speed trap).
                if (ev.Code == "OVTK" && ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount)
                    _overtakes[ev.DriverIdx.Value]++;
                else if (ev.Code == "PENA" && ev.IsCollisionWarning
                         && ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount)
                    _collisions[ev.DriverIdx.Value]++;
                else if (ev.Code == "COLL")
                {
                    if (ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount)
                        _collisions[ev.DriverIdx.Value]++;
                    if (ev.OtherDriverIdx is >= 0 && ev.OtherDriverIdx < _layout.CarCount)
                        _collisions[ev.OtherDriverIdx.Value]++;
                }
                else if (ev.Code == "SPTP" && ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount)
                    _fastestSpeedKph[ev.DriverIdx.Value] = Math.Max(_fastestSpeedKph[ev.DriverIdx.Value], ev.NumericValue);
                if (ev.Code == "STLG")
                {
                    // The light count is clamped to 0..5, and a new light means the start has not
                    // happened yet.
                    _startLights = Math.Clamp((int)ev.NumericValue, 0, 5);
                    _lightsOut = false;
                }
                else if (ev.Code == "LGOT")
                {
                    _startLights = 0;
                    _lightsOut = true;
                }
                if (ev.Code == "PENA" && ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount)
                {
                    // Keep one penalty summary per driver. A lower-priority infraction must not
                    // replace a higher-priority one.
                    if (ev.InfractionPriority >= _lastInfractionPriority[ev.DriverIdx.Value])
                    {
                        _lastInfraction[ev.DriverIdx.Value] = ev.Text;
                        _lastInfractionSeverity[ev.DriverIdx.Value] = ev.IsWarning ? "warning" : "penalty";
                        _lastInfractionPriority[ev.DriverIdx.Value] = ev.InfractionPriority;
                    }
                }
                // Red and chequered flags are set directly from events. Lights-out, a session
                // start, or a safety-car message containing "resuming" clears the event flag,
                // which lets the session packet's own flag show again.
                if (ev.Code == "RDFL") _eventFlag = "Red";
                else if (ev.Code == "CHQF") _eventFlag = "Chequered";
                else if (ev.Code is "LGOT" or "SSTA") _eventFlag = null;
                else if (ev.Code == "SCAR" && ev.Text.Contains("resuming", StringComparison.OrdinalIgnoreCase))
                    _eventFlag = null;
                // Keep more recent events than the app shows.
                _events.Insert(0, ev);
                // The session time is kept alongside each event so a later flashback can drop
                // events that occurred after the rewind point.
                _eventSessionTimes.Insert(0, h.SessionTime);
                // Beyond 200 entries the oldest event and its time are removed together; snapshots
                // publish only the newest 12.
                if (_events.Count > 200)
                {
                    _events.RemoveAt(_events.Count - 1);
                    _eventSessionTimes.RemoveAt(_eventSessionTimes.Count - 1);
                }
                break;
        }
        return true;
    }

    private void ResetForNewSession()
    {
        // Clears everything tied to one session. The layout, game year, session uid, player index,
        // livery colours, previous lap times, the snapshot counter and LastSessionTime are left
        // untouched.
        _session = null;
        _laps = null; _tel = null; _tel2 = null; _motion = null; _status = null; _damage = null;
        _finalClassification = null; _timeTrial = null; _lapPositions = null;
        _numActiveCars = 0;
        _eventFlag = null;
        _startLights = 0;
        _lightsOut = false;
        Array.Clear(_names); Array.Clear(_teams); Array.Clear(_numbers);
        Array.Clear(_pbSector); Array.Clear(_lastSeenS1); Array.Clear(_lastSeenS2); Array.Clear(_heldCompletedSectors);
        Array.Fill(_lastTraceX, double.NaN); Array.Fill(_lastTraceZ, double.NaN);
        Array.Fill(_sectorStartsPct, double.NaN); Array.Fill(_lastSectorIdx, -1);
        foreach (var trace in _pendingTrace) trace.Clear();
        Array.Clear(_lastPosition); Array.Clear(_overtakes); Array.Clear(_collisions);
        Array.Clear(_fastestSpeedKph);
        Array.Clear(_lastInfraction); Array.Clear(_lastInfractionSeverity); Array.Clear(_lastInfractionPriority);
        Array.Clear(_bestLap);
        Array.Fill(_fuelAtLastCrossing, double.NaN); Array.Fill(_wearAtLastCrossing, double.NaN); Array.Clear(_compoundAtLastCrossing);
        foreach (var c in _crossHistory) c.Clear();
        foreach (var s in _tyreSets) s.Clear();
        foreach (var s in _stints) s.Clear();
        foreach (var l in _lapHistory) l.Clear();
        _events.Clear(); _eventSessionTimes.Clear();
        _pitVisits = Enumerable.Range(0, 24).Select(_ => new PitVisit()).ToArray();
        _flashbackPending = false;
    }

    /// <summary>
    /// Zero means no sector time and is accepted. Anything else must lie between 10,000 and 180,000
    /// ms inclusive, so 9,999 is rejected and 45,000 is accepted.
    /// </summary>
    private static bool IsPlausibleSector(long milliseconds) =>
        milliseconds == 0 || milliseconds is >= 10000 and <= 180000;

    // Flashback rewinds the simulation timeline. Drop events from the rewound future and
    // reconcile lap-derived state when the next lap packet arrives.
    private void HandleFlashback(float targetSessionTime)
    {
        // Lap-derived state is cleared only on the first rewind before the next lap packet.
        // Repeated rewinds in that window only trim events again.
        if (!_flashbackPending)
        {
            _flashbackPending = true;
            _laps = null;
            // Clearing the last-seen sector values lets sectors re-reported after the rewind count
            // as new, and resetting pit visits discards a visit that may have been half-observed
            // in the rewound future.
            Array.Clear(_prevCur);
            Array.Clear(_lastSeenS1); Array.Clear(_lastSeenS2); Array.Clear(_heldCompletedSectors);
            Array.Fill(_fuelAtLastCrossing, double.NaN); Array.Fill(_wearAtLastCrossing, double.NaN);
            Array.Clear(_compoundAtLastCrossing);
            _pitVisits = Enumerable.Range(0, 24).Select(_ => new PitVisit()).ToArray();
        }
        // Walks backwards so removals do not shift entries still to be visited. Events at or
        // before the target time plus 0.1 s survive: with target 100.0, an event at 100.05 stays
        // and one at 100.2 is dropped.
        for (int i = _eventSessionTimes.Count - 1; i >= 0; i--)
        {
            if (_eventSessionTimes[i] <= targetSessionTime + 0.1f) continue;
            _eventSessionTimes.RemoveAt(i);
            _events.RemoveAt(i);
        }
        // The tallies are rebuilt from the surviving events, so counts from dropped events
        // disappear.
        RebuildEventDerivedState();
    }

    private void RebuildEventDerivedState()
    {
        // Formats before 2023 count overtakes from position gains, not events, so they are kept.
        if (_layout.Format >= 2023) Array.Clear(_overtakes);
        Array.Clear(_collisions); Array.Clear(_fastestSpeedKph);
        Array.Clear(_lastInfraction); Array.Clear(_lastInfractionSeverity); Array.Clear(_lastInfractionPriority);
        _eventFlag = null;
        // Replays oldest to newest, since the list is newest-first, so priority ties and the final
        // flag resolve exactly as they did live. This logic mirrors the event handling in
        // OnDatagram and must be changed in step with it.
        for (int i = _events.Count - 1; i >= 0; i--)
        {
            var ev = _events[i];
            if (ev.Code == "OVTK" && ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount)
                _overtakes[ev.DriverIdx.Value]++;
            else if (ev.Code == "PENA" && ev.IsCollisionWarning
                     && ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount)
                _collisions[ev.DriverIdx.Value]++;
            else if (ev.Code == "COLL")
            {
                if (ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount)
                    _collisions[ev.DriverIdx.Value]++;
                if (ev.OtherDriverIdx is >= 0 && ev.OtherDriverIdx < _layout.CarCount)
                    _collisions[ev.OtherDriverIdx.Value]++;
            }
            else if (ev.Code == "SPTP" && ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount)
                _fastestSpeedKph[ev.DriverIdx.Value] = Math.Max(_fastestSpeedKph[ev.DriverIdx.Value], ev.NumericValue);
            if (ev.Code == "PENA" && ev.DriverIdx is >= 0 && ev.DriverIdx < _layout.CarCount
                && ev.InfractionPriority >= _lastInfractionPriority[ev.DriverIdx.Value])
            {
                _lastInfraction[ev.DriverIdx.Value] = ev.Text;
                _lastInfractionSeverity[ev.DriverIdx.Value] = ev.IsWarning ? "warning" : "penalty";
                _lastInfractionPriority[ev.DriverIdx.Value] = ev.InfractionPriority;
            }
            if (ev.Code == "RDFL") _eventFlag = "Red";
            else if (ev.Code == "CHQF") _eventFlag = "Chequered";
            else if (ev.Code is "LGOT" or "SSTA") _eventFlag = null;
            else if (ev.Code == "SCAR" && ev.Text.Contains("resuming", StringComparison.OrdinalIgnoreCase))
                _eventFlag = null;
        }
    }

    private void ReconcileAfterFlashback(IReadOnlyList<LapRow> rows)
    {
        // Runs after OnDatagram has already set LastSessionTime to this packet's time. Crossings
        // later than the current time are therefore removed along with laps at or past each car's
        // current lap.
        for (int i = 0; i < rows.Count && i < _layout.CarCount; i++)
        {
            // A lap number of 0 is treated as 1, which removes the car's whole lap history.
            int currentLap = Math.Max(1, rows[i].LapNum);
            _lapHistory[i].RemoveAll(lap => lap.Lap >= currentLap);
            // A flashback can land after a crossing already recorded in the simulation's
            // future. Remove it explicitly so GAP cannot use a phantom leader cross.
            _crossHistory[i].RemoveAll(crossing => crossing > LastSessionTime);
        }
        // Bests are rebuilt only from surviving valid history laps. Sector bests from the lap in
        // progress come back only when the sectors are reported again.
        Array.Clear(_pbSector);
        Array.Clear(_bestLap);
        for (int car = 0; car < _layout.CarCount; car++)
        {
            foreach (var historyLap in _lapHistory[car].Where(lap => lap.Valid))
            {
                if (historyLap.TimeMs > 0 && (_bestLap[car] == 0 || historyLap.TimeMs < _bestLap[car]))
                    _bestLap[car] = historyLap.TimeMs;
                UpdateBestSector(car * 3, historyLap.S1Ms);
                UpdateBestSector(car * 3 + 1, historyLap.S2Ms);
                UpdateBestSector(car * 3 + 2, historyLap.S3Ms);
            }
        }
    }

    private void UpdateBestSector(int index, long milliseconds)
    {
        // IsPlausibleSector accepts 0, so the explicit zero check is what stops a missing sector
        // from becoming a best of 0.
        if (!IsPlausibleSector(milliseconds) || milliseconds == 0) return;
        if (_pbSector[index] == 0 || milliseconds < _pbSector[index])
            _pbSector[index] = milliseconds;
    }

    private void TrackDerived(int idx, LapRow row, float sessionTime)
    {
        // Pit tracking runs first so that a visit closing on this row can already attach to an
        // existing history lap. A visit for the lap completed below is attached by
        // ApplyFinalizedPitVisit later in this method.
        TrackPitVisit(idx, row, sessionTime);
        // Formats before 2023 count overtakes from position gains on a racing lap.
        int prevPos = _lastPosition[idx];
        // For example, a car previously 5th and now 3rd gains 2 overtakes. Losses never subtract,
        // and gains count only when the lap number is positive and ResultStatus equals 2.
        if (_layout.Format < 2023 && prevPos > 0 && row.CarPosition > 0 && row.CarPosition < prevPos
            && row.LapNum > 0 && row.ResultStatus == 2)
            _overtakes[idx] += prevPos - row.CarPosition;
        // A position of 0 does not overwrite the last known position, so a later valid position is
        // still compared with the last real one.
        if (row.CarPosition > 0) _lastPosition[idx] = row.CarPosition;

        // Detect a lap crossing: currentLapTime dropped → a new lap started.
        long cur = row.CurrentLapMs;
        long prev = idx < 24 ? GetPrevCurrent(idx) : 0;
        SetPrevCurrent(idx, cur);

        // A higher lap number completes the previous lap; record it once from the prior row.
        if (_laps is not null && _laps.Length > 0 && idx < _laps.Length && row.LapNum > _laps[idx].LapNum)
        {
            // The previous packet's row still holds the completed lap's S1, S2, running lap time
            // and invalid flag.
            var prevRow = _laps[idx];
            int completedLap = row.LapNum - 1;
            var historyList = _lapHistory[idx];
            // Comparing with the last history entry stops the same lap from being recorded twice.
            if (historyList.Count == 0 || historyList[^1].Lap != completedLap)
            {
                long s1 = prevRow.S1Ms, s2 = prevRow.S2Ms;
                // The lap counts as a pit lap if the car was in the pits on either side of the
                // line.
                bool pitLap = prevRow.PitStatus > 0 || row.PitStatus > 0;
                long lapTime = ResolveCompletedLapTime(prevRow, row, s1, s2, pitLap);
                // S3 is whatever remains of the lap after S1 and S2, floored at 0. For example,
                // 90,000 - 30,000 - 31,000 = 29,000. If either sector is missing, S3 is 0.
                long s3 = s1 > 0 && s2 > 0 ? Math.Max(0, lapTime - s1 - s2) : 0;
                // Status and damage come from the most recent packets, so fuel, wear and compound
                // are read at roughly the moment of crossing.
                var status = _status is not null && idx < _status.Length ? _status[idx] : null;
                var damage = _damage is not null && idx < _damage.Length ? _damage[idx] : null;
                double fuel = status?.FuelInTankKg ?? double.NaN;
                double wear = damage?.TyreWear.Average() ?? double.NaN;
                int compound = status?.VisualCompound is > 0 ? status.VisualCompound
                            : status?.ActualCompound ?? 0;
                // Burn is the previous crossing's fuel minus the current fuel, for example 50.2 -
                // 48.4 = 1.8 kg. A negative result, as after refuelling, is discarded as null.
                double? fuelBurn = double.IsNaN(fuel) || double.IsNaN(_fuelAtLastCrossing[idx])
                                   ? null : Math.Round(_fuelAtLastCrossing[idx] - fuel, 3);
                if (fuelBurn < 0) fuelBurn = null;
                // Wear increase is null when the compound is unknown or differs from the previous
                // crossing, because a tyre change resets wear. For example, 31.0% after 27.5% on
                // the same compound gives 3.5.
                double? wearIncrease = double.IsNaN(wear) || double.IsNaN(_wearAtLastCrossing[idx])
                                       || compound <= 0 || compound != _compoundAtLastCrossing[idx]
                                       ? null : Math.Round(wear - _wearAtLastCrossing[idx], 3);
                if (wearIncrease < 0) wearIncrease = null;
                var completed = new DriverLap
                {
                    Lap = completedLap, TimeMs = lapTime, S1Ms = s1, S2Ms = s2, S3Ms = s3,
                    Valid = prevRow.LapInvalid == 0,
                    CompoundVisual = compound,
                    TyreAgeLaps = status?.TyreAge ?? 0, PitLap = pitLap,
                    FuelBurnKg = fuelBurn, TyreWearIncreasePct = wearIncrease,
                    ErsDeployedMj = status is null ? null : Math.Round(status.ErsDeployedThisLap / 1000000d, 3),
                    ErsHarvestedMj = status is null ? null : Math.Round((status.ErsHarvestedThisLapMguk + status.ErsHarvestedThisLapMguh) / 1000000d, 3)
                };
                // Baselines move forward only on known readings, so a missing reading leaves the
                // older baseline for the next lap. The compound is always overwritten.
                if (!double.IsNaN(fuel)) _fuelAtLastCrossing[idx] = fuel;
                if (!double.IsNaN(wear)) _wearAtLastCrossing[idx] = wear;
                _compoundAtLastCrossing[idx] = compound;
                // Attaching before the lap is added covers a visit that closed before this lap
                // completed.
                ApplyFinalizedPitVisit(idx, completed);
                historyList.Add(completed);
                // The completed lap's sectors are held for display until the next lap reports a
                // new S1.
                _heldCompletedSectors[idx * 3] = s1;
                _heldCompletedSectors[idx * 3 + 1] = s2;
                _heldCompletedSectors[idx * 3 + 2] = s3;
                // Zeroing these lets the next lap's first sector values count as new even if they
                // equal the previous lap's.
                _lastSeenS1[idx] = 0;
                _lastSeenS2[idx] = 0;
                // S3 bests are set here because S3 only exists once the lap is complete.
                if (prevRow.LapInvalid == 0 && s3 > 0)
                {
                    int personalIndex = idx * 3 + 2;
                    if (_pbSector[personalIndex] == 0 || s3 < _pbSector[personalIndex]) _pbSector[personalIndex] = s3;
                }
                // Each car keeps at most 100 laps, and the oldest is dropped first.
                if (historyList.Count > 100) historyList.RemoveAt(0);
            }
        }

        // A crossing requires the previous running time above 5,000 ms, the new one below 5,000
        // ms, and a drop of more than 200 ms. For example, 92,000 followed by 150 counts. This
        // check is separate from the lap-number check and feeds only gap computation.
        if (prev > 5000 && cur < 5000 && cur < prev - 200)
        {
            var hist = _crossHistory[idx];
            hist.Add(sessionTime);
            // Only the last 8 crossings are kept. Gaps pair them by position from the start, so
            // every car's list is trimmed in step when one passes 8.
            if (hist.Count > 8) foreach (var other in _crossHistory) if (other.Count > 0) other.RemoveAt(0);
        }

        // Detect new sector values from the packet and accumulate personal bests.
        if (row.S1Ms > 0 && row.S1Ms != _lastSeenS1[idx])
        {
            // A new S1 starts a new lap's display, so the held S2 and S3 from the previous lap are
            // cleared.
            _lastSeenS1[idx] = row.S1Ms;
            _heldCompletedSectors[idx * 3] = row.S1Ms;
            _heldCompletedSectors[idx * 3 + 1] = 0;
            _heldCompletedSectors[idx * 3 + 2] = 0;
            // Sector bests are taken only while the current lap is still valid.
            if (row.LapInvalid == 0)
            {
                if (_pbSector[idx * 3] == 0 || row.S1Ms < _pbSector[idx * 3]) _pbSector[idx * 3] = row.S1Ms;
            }
        }
        if (row.S2Ms > 0 && row.S2Ms != _lastSeenS2[idx])
        {
            _lastSeenS2[idx] = row.S2Ms;
            _heldCompletedSectors[idx * 3 + 1] = row.S2Ms;
            if (row.LapInvalid == 0)
            {
                int off = idx * 3 + 1;
                if (_pbSector[off] == 0 || row.S2Ms < _pbSector[off]) _pbSector[off] = row.S2Ms;
            }
        }
        // S3 is derived when the lap completes; its personal best is updated there.
    }

    // On a pit lap the reported last-lap time can be stale. When it looks like that, fall back
    // to the previous row's running lap time; normal laps keep the reported time.
    private static long ResolveCompletedLapTime(
        LapRow previous, LapRow current, long sectorOne, long sectorTwo, bool pitLap)
    {
        // Worked case on a pit lap: S1 30,000 plus S2 31,000 gives a sum of 61,000. If the
        // reported 88,000 equals the previous row's last lap, it is treated as stale, and the
        // previous running time of 105,000 is used because it exceeds 61,000.
        long reported = current.LastLapMs;
        if (!pitLap) return reported;
        // With a sector missing the sum is 0, so only a non-positive reported time or a repeated
        // last-lap value marks it as stale.
        long sum = sectorOne > 0 && sectorTwo > 0 ? sectorOne + sectorTwo : 0;
        bool reportedLooksLikeNextLap = reported <= sum ||
            previous.LastLapMs > 0 && reported == previous.LastLapMs;
        return reportedLooksLikeNextLap && previous.CurrentLapMs > sum ? previous.CurrentLapMs : reported;
    }

    private void TrackPitVisit(int idx, LapRow row, float sessionTime)
    {
        var visit = _pitVisits[idx];
        // Either the pit lane timer or a non-zero pit status keeps the visit open.
        bool active = row.PitLaneTimerActive > 0 || row.PitStatus > 0;
        if (active && !visit.Active)
        {
            visit.Active = true;
            visit.Finalized = false;
            // Visits in the 2020 format are marked estimated, and their lane time is computed from
            // elapsed session time when the visit closes.
            visit.Estimated = _layout.Format == 2020;
            visit.PenaltyAtStop = false;
            visit.EntryLap = Math.Max(1, row.LapNum);
            visit.StartedAt = sessionTime;
            visit.LaneTimeMs = 0;
            visit.StopTimeMs = 0;
        }
        if (visit.Active && active)
        {
            // Maxima keep the peak lane and stop times even if the reported timers drop back
            // during the visit.
            visit.LaneTimeMs = Math.Max(visit.LaneTimeMs, row.PitLaneTimeMs);
            visit.StopTimeMs = Math.Max(visit.StopTimeMs, row.PitStopTimeMs);
            visit.PenaltyAtStop |= row.PitStopShouldServePenalty > 0;
        }
        if (visit.Active && !active)
        {
            visit.Active = false;
            visit.Finalized = true;
            // For an estimated visit, entry at 300.2 s and exit at 322.7 s give a lane time of
            // 22,500 ms.
            if (visit.Estimated) visit.LaneTimeMs = Math.Max(0,
                (int)Math.Round((sessionTime - visit.StartedAt) * 1000));
            // If the entry lap is already in history, the visit attaches now. Otherwise it stays
            // finalized until TrackDerived records that lap.
            var lap = _lapHistory[idx].LastOrDefault(lap => lap.Lap == visit.EntryLap);
            if (lap is not null) ApplyFinalizedPitVisit(idx, lap);
        }
    }

    private void ApplyFinalizedPitVisit(int idx, DriverLap lap)
    {
        var visit = _pitVisits[idx];
        // Only a finalized visit whose entry lap matches is applied. Clearing Finalized afterwards
        // means the same visit is never copied onto a lap twice.
        if (!visit.Finalized || visit.EntryLap != lap.Lap) return;
        lap.PitLap = true;
        lap.PitLaneTimeMs = visit.LaneTimeMs;
        lap.PitStopTimeMs = visit.StopTimeMs;
        lap.PitTimeEstimated = visit.Estimated;
        lap.PitPenaltyAtStop = visit.PenaltyAtStop;
        visit.Finalized = false; // consume once even if history is republished
    }

    private long GetPrevCurrent(int idx) => _prevCur[idx];
    private void SetPrevCurrent(int idx, long v) => _prevCur[idx] = v;

    // Layouts with a delta-to-leader offset carry native gap deltas; others use line crossings.
    public bool LayoutHasNativeDeltas => _layout.OffDeltaLeaderMs >= 0;

    // Build a snapshot for the publisher to serialise.
    public PublishState BuildSnapshot()
    {
        // Without a session packet, a placeholder with type id 0 is used, which labels as the
        // first table entry.
        var session = _session ?? new SessionInfo { Format = _layout.Format, GameYear = GameYear,
            SessionType = SessionTypeLabel(_session?.SessionTypeId ?? 0) };
        session.Format = _layout.Format;
        session.GameYear = GameYear;
        session.PlayerCarIndex = _playerCarIndex;
        if (_sessionUid != 0) session.SessionUid = _sessionUid.ToString(CultureInfo.InvariantCulture);
        session.SessionType = SessionTypeLabel(session.SessionTypeId);
        session.Weather = WeatherIdToName(session.WeatherId);
        // Published only once both boundaries have been learned; otherwise the value is null.
        session.SectorStartsPct = _sectorStartsPct.All(double.IsFinite) ? _sectorStartsPct.ToArray() : null;
        // The event flag overrides the session packet's flag only while one is set.
        if (_eventFlag is not null) session.CurrentFlag = _eventFlag;
        session.StartLights = _startLights;
        session.LightsOut = _lightsOut;
        // Per-lap positions from the feed, for the lap chart.
        session.LapPositionHistory = _lapPositions;
        if (_timeTrial is not null)
            session.TimeTrial = new TimeTrialInfo {
                SessionBest = MapTimeTrial(_timeTrial.SessionBest),
                PersonalBest = MapTimeTrial(_timeTrial.PersonalBest),
                Rival = MapTimeTrial(_timeTrial.Rival) };
        bool scActive = session.SafetyCarStatus is >= 1 and <= 2; // SC or VSC

        var drivers = new List<DriverRow>(_layout.CarCount);
        var laps = _laps ?? [];
        var tel = _tel;
        var tel2 = _tel2;
        var motion = _motion;
        var status = _status;
        var damage = _damage;
        // Walks the larger of the participant count and the lap row count. Slots beyond the lap
        // rows use an empty LapRow and are normally skipped as unused.
        for (int i = 0; i < Math.Max(_numActiveCars, laps.Length); i++)
        {
            var lap = i < laps.Length ? laps[i] : new LapRow();
            // A slot is treated as unused when it has no position and no lap, and either its
            // result status is at most 1 or it has no name.
            if (lap.CarPosition == 0 && lap.LapNum == 0
                && (lap.ResultStatus is <= 1 || string.IsNullOrEmpty(_names[i])))
                continue; // unused grid slot
            // The sector times shown are the held ones, not the raw packet values. BestMs comes
            // from the tracked best lap, and final classification may override it below.
            var row = new DriverRow
            {
                Idx = i, Pos = lap.CarPosition, GridPos = lap.GridPos, PositionsGained = lap.GridPos > 0 && lap.CarPosition > 0 ? lap.GridPos - lap.CarPosition : 0, Name = _names[i] ?? "", RaceNumber = _numbers[i], TeamId = _teams[i], LiveryColours = [.._liveryColours[i]],
                Lap = lap.LapNum,
                LapDistanceM = NormalizedLapDistance(lap.TotalDistance, session.TrackLengthM),
                LastMs = lap.LastLapMs,
                BestMs = BestKnownLap(i),
                S1Ms = _heldCompletedSectors[i * 3], S2Ms = _heldCompletedSectors[i * 3 + 1], S3Ms = _heldCompletedSectors[i * 3 + 2], CurrentLapInvalid = lap.LapInvalid > 0,
                BestS1Ms = _pbSector[i * 3], BestS2Ms = _pbSector[i * 3 + 1], BestS3Ms = _pbSector[i * 3 + 2],
                PitStatus = lap.PitStatus, PitStops = lap.PitStops,
                DriverStatus = lap.DriverStatus, ResultStatus = lap.ResultStatus,
                PenaltiesSec = lap.PenaltiesSec, Warnings = lap.Warnings,
                LastInfraction = _lastInfraction[i] ?? "",
                LastInfractionSeverity = _lastInfractionSeverity[i] ?? "",
                Overtakes = _overtakes[i],
                OvertakesEstimated = _layout.Format < 2023,
                Collisions = _collisions[i], CollisionDataAvailable = true,
                FastestSpeedKph = _fastestSpeedKph[i],
                TyreSets = _tyreSets[i].Where(set => set.Available > 0 || set.Fitted > 0).Select(set => new TyreSetInfo
                    { ActualCompound = set.ActualCompound, VisualCompound = set.VisualCompound, Wear = set.Wear,
                      Available = set.Available > 0, RecommendedSession = set.RecommendedSession,
                      LifeSpan = set.LifeSpan, UsableLife = set.UsableLife, LapDeltaMs = set.LapDeltaMs,
                      Fitted = set.Fitted > 0 }).ToList(),
                LapHistory = _lapHistory[i].Select(h => new DriverLap
                    { Lap = h.Lap, TimeMs = h.TimeMs, S1Ms = h.S1Ms, S2Ms = h.S2Ms, S3Ms = h.S3Ms, Valid = h.Valid,
                      CompoundVisual = h.CompoundVisual, TyreAgeLaps = h.TyreAgeLaps, PitLap = h.PitLap,
                      PitLaneTimeMs = h.PitLaneTimeMs, PitStopTimeMs = h.PitStopTimeMs,
                      PitTimeEstimated = h.PitTimeEstimated, PitPenaltyAtStop = h.PitPenaltyAtStop,
                      FuelBurnKg = h.FuelBurnKg, TyreWearIncreasePct = h.TyreWearIncreasePct,
                      ErsDeployedMj = h.ErsDeployedMj, ErsHarvestedMj = h.ErsHarvestedMj }).ToList()
            };
            // Track fraction, clamped to 0..1. For example, 2,500 m on a 5,000 m track gives 0.5,
            // and an unknown track length gives 0.
            row.LapDistancePct = session.TrackLengthM > 0
                ? Math.Clamp(row.LapDistanceM / session.TrackLengthM, 0, 1)
                : 0;
            // Motion rows are indexed like the lap grid.
            var m = motion is not null && i < motion.Length ? motion[i] : null;
            if (m is not null && double.IsFinite(m.WorldPositionX) && double.IsFinite(m.WorldPositionZ))
            {
                row.WorldPositionX = Math.Round(m.WorldPositionX, 2); row.WorldPositionZ = Math.Round(m.WorldPositionZ, 2);
                row.HeadingRad = Math.Round(m.HeadingRad, 4);
                row.GForceLateral = Math.Round(m.GForceLateral, 3); row.GForceLongitudinal = Math.Round(m.GForceLongitudinal, 3);
                row.GForceVertical = Math.Round(m.GForceVertical, 3);
            }
            // The buffer is copied and then cleared, so each trace sample appears in exactly one
            // snapshot.
            if (_pendingTrace[i].Count > 0)
            {
                row.TraceSamples = [.._pendingTrace[i]];
                _pendingTrace[i].Clear();
            }
            // Status: fuel, ERS, tyre compound, DRS permission.
            var st = status is not null && i < status.Length ? status[i] : null;
            if (st is not null)
            {
                row.CompoundVisual = st.VisualCompound != 0 ? st.VisualCompound : st.ActualCompound;
                row.TyreAgeLaps = st.TyreAge;
                row.FuelRemainingLaps = st.FuelRemainingLaps;
                row.FuelInTankKg = st.FuelInTankKg;
                // The stored energy is divided by 4,000,000 and clamped to 0..1, so 2,000,000
                // gives 0.5.
                row.ErsStorePct = Math.Clamp(st.ErsStoreEnergy / 4000000.0, 0, 1);
                row.ErsStoreMj = st.ErsStoreEnergy / 1000000.0;
                row.ErsHarvestedThisLapMj = (st.ErsHarvestedThisLapMguk + st.ErsHarvestedThisLapMguh) / 1000000.0;
                row.ErsDeployedThisLapMj = st.ErsDeployedThisLap / 1000000.0;
                row.VehicleFlag = st.VehicleFlag;
                row.DrsAllowed = st.DrsAllowed;
                row.DrsActivationDistanceM = st.DrsActivationDistance;
                row.EnginePowerIceKw = st.EnginePowerIceW / 1000.0;
                row.EnginePowerMgukKw = st.EnginePowerMgukW / 1000.0;
                row.NetworkPaused = st.NetworkPaused > 0;
                // Stints are extended only here, so they advance only while snapshots are built
                // and status rows exist for the car.
                TrackStint(i, row.Lap, st.VisualCompound != 0 ? st.VisualCompound : st.ActualCompound, st.TyreAge);
                row.Stints = _stints[i].Select(s => new TyreStint
                    { CompoundVisual = s.CompoundVisual, StartLap = s.StartLap, EndLap = s.EndLap }).ToList();
            }
            // Telemetry: speed, throttle, steering, brake, gear, RPM, tyres, engine.
            var te = tel is not null && i < tel.Length ? tel[i] : null;
            if (te is not null)
            {
                row.Speed = te.Speed; row.Throttle = Math.Round(te.Throttle, 3); row.Steer = Math.Round(te.Steer, 3);
                row.Brake = Math.Round(te.Brake, 3); row.Gear = te.Gear; row.Rpm = te.Rpm; row.Drs = te.Drs;
                row.RevLightsPercent = te.RevLightsPercent; row.RevLightsBitValue = te.RevLightsBitValue;
                row.TyreTempsC = te.TyreSurfTemps; row.TyreInnerTempsC = te.TyreInnerTemps;
                row.BrakeTempsC = te.BrakeTemps; row.EngineTempC = te.EngineTemp;
            }
            // Second telemetry packet: active aero and overtake state.
            var te2 = tel2 is not null && i < tel2.Length ? tel2[i] : null;
            if (te2 is not null)
            {
                row.ActiveAeroMode = te2.ActiveAeroMode;
                row.ActiveAeroAvailable = te2.ActiveAeroAvailable > 0;
                row.ActiveAeroActivationDistanceM = te2.ActiveAeroActivationDistance;
                row.OvertakeAvailable = te2.OvertakeAvailable > 0;
                row.OvertakeActive = te2.OvertakeActive > 0;
                row.OvertakeActivationDistanceM = te2.OvertakeActivationDistance;
                row.Uses2026Regulations = te2.Uses2026Regulations > 0;
                row.DrivingWrongWay = te2.DrivingWrongWay > 0;
            }
            // Damage: tyre/brake/wing/floor wear, ERS/gearbox/engine faults.
            var dm = damage is not null && i < damage.Length ? damage[i] : null;
            if (dm is not null)
            {
                row.Damage = new DamageInfo
                {
                    TyreWear = dm.TyreWear, TyreDamage = dm.TyreDamage, BrakeDamage = dm.BrakeDamage,
                    FrontLeftWing = dm.FrontLeftWing, FrontRightWing = dm.FrontRightWing, RearWing = dm.RearWing,
                    Floor = dm.Floor, Diffuser = dm.Diffuser, Sidepod = dm.Sidepod,
                    DrsFault = dm.DrsFault, ErsFault = dm.ErsFault, Gearbox = dm.Gearbox, Engine = dm.Engine,
                    EngineIceWear = dm.EngineIceWear, EngineMgukWear = dm.EngineMgukWear,
                    EngineBlown = dm.EngineBlown, EngineSeized = dm.EngineSeized
                };
            }
            // Final classification, when present, overrides position, grid, result, penalties and
            // best lap with the game's final figures.
            var fc = _finalClassification is not null && i < _finalClassification.Length ? _finalClassification[i] : null;
            if (fc is not null)
            {
                if (fc.Position > 0) row.Pos = fc.Position;
                if (fc.GridPosition > 0) row.GridPos = fc.GridPosition;
                row.ResultStatus = fc.ResultStatus;
                row.ResultReason = fc.ResultReason;
                row.ChampionshipPoints = fc.Points;
                row.FinalRaceTimeSeconds = fc.TotalRaceTimeSeconds;
                row.NumPenalties = fc.NumPenalties;
                row.PenaltiesSec = fc.PenaltiesSeconds;
                if (fc.BestLapMs > 0) row.BestMs = fc.BestLapMs;
            }
            drivers.Add(row);
        }

        // ComputeGaps also lowers best laps from each row's last lap time. Because the rows are
        // already filled, that change shows in BestMs from the next snapshot on.
        if (laps.Length > 0) ComputeGaps(drivers, laps, scActive);
        // Cars with position 0 are treated as 99 and sort to the end.
        drivers.Sort((a, b) => (a.Pos == 0 ? 99 : a.Pos) - (b.Pos == 0 ? 99 : b.Pos));
        // The session lap is raised to the highest lap any listed driver has reached.
        foreach (var driver in drivers)
            if (driver.Lap > session.Lap) session.Lap = driver.Lap;

        return new PublishState
        {
            Seq = ++_seq,
            Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds(),
            Session = session,
            Drivers = drivers,
            Events = _events.Count > 0 ? [.._events.Take(12)] : null
        };
    }

    // Per-car position frame built from the latest lap, motion and telemetry rows.
    public MotionFrame BuildMotionFrame()
    {
        var frame = new MotionFrame { Ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() };
        var laps = _laps;
        var motion = _motion;
        // Nothing to publish until lap rows, motion rows and the track length are known.
        int trackLength = _session?.TrackLengthM ?? 0;
        if (laps is null || motion is null || trackLength <= 0) return frame;
        // The first bound is never below the lap row count, so this always works out to the
        // smaller of the lap and motion row counts.
        int count = Math.Min(Math.Max(_numActiveCars, laps.Length), Math.Min(laps.Length, motion.Length));
        for (int i = 0; i < count; i++)
        {
            var lap = laps[i];
            var m = motion[i];
            var t = _tel is not null && i < _tel.Length ? _tel[i] : null;
            // Null motion entries are skipped, unlike lap rows, which are assumed present within
            // the count.
            if (m is null) continue;
            // Skip empty grid slots.
            if (lap.CarPosition == 0 && lap.LapNum == 0 && lap.CurrentLapMs == 0
                && lap.TotalDistance == 0 && string.IsNullOrEmpty(_names[i]))
                continue;
            var mp = new MotionPosition
            {
                Idx = i, Lap = lap.LapNum, LapTimeMs = lap.CurrentLapMs,
                Progress = Math.Round(NormalizedLapDistance(lap.TotalDistance, trackLength) / trackLength, 5),
                X = double.IsFinite(m.WorldPositionX) ? Math.Round(m.WorldPositionX, 1) : null,
                Z = double.IsFinite(m.WorldPositionZ) ? Math.Round(m.WorldPositionZ, 1) : null,
                Speed = Math.Clamp(m.SpeedKph, 0, 450), Pit = lap.PitStatus > 0,
                Throttle = Math.Round(t?.Throttle ?? 0, 3), Brake = Math.Round(t?.Brake ?? 0, 3),
                Steer = Math.Round(t?.Steer ?? 0, 3), Gear = t?.Gear ?? 0,
                Rpm = t?.Rpm ?? 0, Drs = t?.Drs ?? 0,
                GLat = Math.Round(m.GForceLateral, 3), GLong = Math.Round(m.GForceLongitudinal, 3),
                GVert = Math.Round(m.GForceVertical, 3)
            };
            frame.Positions.Add(mp);
        }
        return frame;
    }

    /// <summary>
    /// Adds a trace sample for a car once it has moved far enough from its last recorded point.
    /// That is 5 units for the player car and 20 for others, so moving from (0,0) to (3,4), a
    /// distance of 5, records a player sample but not an AI one.
    /// </summary>
    private void CollectTraceSamples(MotionRow?[] motion)
    {
        for (int i = 0; i < motion.Length; i++)
        {
            var m = motion[i];
            if (m is null || !double.IsFinite(m.WorldPositionX) || !double.IsFinite(m.WorldPositionZ)) continue;
            double dx = m.WorldPositionX - _lastTraceX[i], dz = m.WorldPositionZ - _lastTraceZ[i];
            double threshold = i == _playerCarIndex ? 5 : 20;
            if (double.IsFinite(_lastTraceX[i]) && Math.Sqrt(dx * dx + dz * dz) < threshold) continue;
            // Progress needs both lap rows and a known track length; without them it is 0.
            var lap = _laps is not null && i < _laps.Length ? _laps[i] : null;
            int trackLength = _session?.TrackLengthM ?? 0;
            double progress = trackLength > 0 && lap is not null
                ? NormalizedLapDistance(lap.TotalDistance, trackLength) / trackLength
                : 0;
            var trace = _pendingTrace[i];
            trace.Add(new TrackSample { X = Math.Round(m.WorldPositionX, 1), Z = Math.Round(m.WorldPositionZ, 1),
                Speed = Math.Clamp(m.SpeedKph, 0, 450), Progress = Math.Round(progress, 5),
                Pit = lap?.PitStatus > 0 });
            // When a car has more than 24 buffered samples, the oldest are dropped, so a snapshot
            // carries at most the latest 24.
            if (trace.Count > 24) trace.RemoveRange(0, trace.Count - 24);
            // The last point advances only when a sample is recorded, so slow movement adds up
            // until it crosses the threshold.
            _lastTraceX[i] = m.WorldPositionX;
            _lastTraceZ[i] = m.WorldPositionZ;
        }
    }

    /// <summary>
    /// Learns each sector boundary once per session from the first car seen moving from sector 0 to
    /// 1 or from 1 to 2. Boundaries measured within 5% of either end of the lap are rejected.
    /// </summary>
    private void LearnSectorStarts(int idx, LapRow lap)
    {
        int trackLength = _session?.TrackLengthM ?? 0;
        if (trackLength <= 0 || lap.SectorIdx is < 0 or > 2) return;
        int previous = _lastSectorIdx[idx];
        _lastSectorIdx[idx] = lap.SectorIdx;
        // Only forward transitions count; any other change, such as 2 back to 0 at the line,
        // yields -1 and is ignored.
        int boundary = previous == 0 && lap.SectorIdx == 1 ? 0
                     : previous == 1 && lap.SectorIdx == 2 ? 1 : -1;
        if (boundary < 0 || double.IsFinite(_sectorStartsPct[boundary])) return;
        double progress = NormalizedLapDistance(lap.TotalDistance, trackLength) / trackLength;
        if (progress is > 0.05 and < 0.95) _sectorStartsPct[boundary] = Math.Round(progress, 5);
    }

    private static double NormalizedLapDistance(double totalDistance, int trackLength)
    {
        if (trackLength <= 0 || !double.IsFinite(totalDistance) || totalDistance <= 0) return 0;
        // Reduces total distance to distance into the current lap: 10,500 on a 5,000 track gives
        // 500. Zero, negative or non-finite distances give 0.
        return Math.Clamp(totalDistance % trackLength, 0, trackLength);
    }

    private void TrackStint(int idx, int lap, int compound, int tyreAge)
    {
        // A new stint starts when the compound changes or the lap number falls below the current
        // stint's end. The new stint's start is back-dated by tyre age, and the previous stint is
        // closed at the lap before. For example, at lap 12 with age 3, the new stint starts at lap
        // 9 and the old one ends at lap 11.
        if (compound <= 0 || lap <= 0) return;
        var stints = _stints[idx];
        var current = stints.LastOrDefault();
        if (current is null || current.CompoundVisual != compound || lap < current.EndLap)
        {
            if (current is not null) current.EndLap = Math.Max(current.StartLap, lap - 1);
            stints.Add(new TyreStint { CompoundVisual = compound, StartLap = Math.Max(1, lap - Math.Max(0, tyreAge)), EndLap = lap });
            // At most 12 stints are kept per car, and the oldest is dropped first.
            if (stints.Count > 12) stints.RemoveAt(0);
        }
        else current.EndLap = Math.Max(current.EndLap, lap);
    }

    /// <summary>
    /// 0 means no best lap is known yet.
    /// </summary>
    private long BestKnownLap(int idx) => _bestLap[idx];

    private void ComputeGaps(List<DriverRow> drivers, LapRow[] laps, bool scActive)
    {
        // Last-lap times lower the best lap here even when they are not checked for validity,
        // unlike the history path.
        foreach (var d in drivers)
            if (d.LastMs > 0 && (_bestLap[d.Idx] == 0 || d.LastMs < _bestLap[d.Idx]))
                _bestLap[d.Idx] = d.LastMs;

        // Locate leader index.
        int leader = -1;
        // Without a car in position 1, no gaps or intervals are set.
        foreach (var d in drivers) if (d.Pos == 1) { leader = d.Idx; break; }
        if (leader < 0) return;
        var lc = _crossHistory[leader];
        double leaderDist = laps[leader].TotalDistance;
        double trackLength = _session?.TrackLengthM ?? 0;

        foreach (var d in drivers)
        {
            if (d.Pos <= 1) continue;
            var l = laps[d.Idx];
            // Cars with these result statuses get no gap or interval.
            if (l.ResultStatus is 1 or 4 or 7) continue;
            double gapDist = trackLength > 0 ? leaderDist - l.TotalDistance : 0;
            // A car more than 0.7 laps of distance behind the leader gets 100000 plus the rounded
            // lap count. On a 5,000 m track, a 7,200 m deficit gives round(1.44) = 1 and a value
            // of 100001. With an unknown track length the distance gap is 0 and this branch is
            // skipped.
            if (gapDist > 0.7 * trackLength)
            {
                int missedLaps = Math.Max(1, (int)Math.Round(gapDist / trackLength));
                d.Gap = d.Interval = 100000 + missedLaps;
            }
            else if (LayoutHasNativeDeltas)
            {
                // Native deltas arrive in ms; convert to seconds and let the client format.
                var ld = laps[d.Idx];
                // Zero or missing native deltas leave the gap and interval unset.
                if (ld.DeltaLeaderMs is > 0) d.Gap = ld.DeltaLeaderMs / 1000.0;
                if (ld.DeltaFrontMs is > 0) d.Interval = ld.DeltaFrontMs / 1000.0;
            }
            else
            {
                // Pairs this car's latest crossing with the leader's crossing at the same index.
                // For example, a leader at [100.0, 190.0] and a car at [102.5, 193.1] give 193.1 -
                // 190.0 = 3.1. The leader needs at least as many crossings as the car.
                var hist = _crossHistory[d.Idx];
                if (hist.Count > 0 && lc.Count >= hist.Count)
                    d.Gap = Math.Max(0, Math.Round(hist[^1] - lc[hist.Count - 1], 3));
                // Interval to car directly ahead (position - 1).
                DriverRow? ahead = null;
                // The car ahead is found by position, not by index. If nobody holds the position
                // directly in front, no interval is set.
                foreach (var x in drivers) if (x.Pos == d.Pos - 1) { ahead = x; break; }
                if (ahead is not null)
                {
                    var ah = _crossHistory[ahead.Idx];
                    if (hist.Count > 0 && ah.Count >= hist.Count && !scActive)
                        d.Interval = Math.Max(0, Math.Round(hist[^1] - ah[hist.Count - 1], 3));
                }
                // Under a safety car, a positive safety-car delta replaces the crossing-based gap
                // for cars not in the pits, and intervals are left unset.
                if (scActive && l.PitStatus == 0 && l.SafetyCarDeltaSec > 0) d.Gap = l.SafetyCarDeltaSec;
            }
        }
    }

    public string SessionTypeLabel(int id)
    {
        // The table is chosen from the stored session's format. Without a session, the 2021–2023
        // table is used, and ids outside the table yield "Session" followed by the id.
        var types = _session?.Format switch { >= 2024 => SessionTypes24, 2020 => SessionTypes20, _ => SessionTypes21To23 };
        return id >= 0 && id < types.Length ? types[id] : $"Session {id}";
    }

    /// <summary>
    /// Ids outside the table map to "Unknown".
    /// </summary>
    private static string WeatherIdToName(int w) => w >= 0 && w < WeatherNames.Length ? WeatherNames[w] : "Unknown";

    /// <summary>
    /// Copies a parsed time trial row field by field into the published shape.
    /// </summary>
    internal static TimeTrialData MapTimeTrial(TimeTrialDataRow row) =>
        new TimeTrialData { CarIdx = row.CarIdx, TeamId = row.TeamId, LapTimeMs = row.LapTimeMs,
            S1Ms = row.S1Ms, S2Ms = row.S2Ms, S3Ms = row.S3Ms, Valid = row.Valid,
            TractionControl = row.TractionControl, GearboxAssist = row.GearboxAssist,
            AntiLockBrakes = row.AntiLockBrakes, EqualPerformance = row.EqualPerformance,
            CustomSetup = row.CustomSetup };
}
