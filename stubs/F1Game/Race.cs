// STAND-IN part of stubs/F1Game: the simulated race whose state the packets carry.
namespace IxmeFen.Stubs.F1Game;

/// <summary>
/// Cars on a closed loop. Each has its own pace; they start in reverse order of pace, so the
/// faster cars pass the slower ones.
/// </summary>
internal sealed class Race
{
    public const int MaxCars = 22;
    public const double TrackLength = 2000;
    private static readonly string[] Names = ["Avery", "Brandt", "Castell", "Dufour", "Eklund", "Ferraz",
        "Galloway", "Hollis", "Ivanov", "Jensen", "Kovac", "Lindqvist", "Moreau", "Nakamura", "Okafor",
        "Petrov", "Quinn", "Rossi", "Sato", "Tanaka", "Ueda", "Varga"];

    public Car[] Cars { get; }
    public int TotalLaps { get; }
    public double Time { get; private set; }
    public bool Finished => Cars.Any(c => c.Finished);
    public Car Leader => Cars.MinBy(c => c.Position)!;

    public Race(int cars, int laps)
    {
        TotalLaps = laps;
        Cars = Enumerable.Range(0, cars).Select(i => new Car
        {
            Index = i,
            Name = Names[i],
            TeamId = i % 10,
            RaceNumber = 2 + i * 3,
            // Laps of about 40 s for the fastest car, 1.3 s more for each car after it.
            BaseSpeed = TrackLength / (40 + 1.3 * i),
            GridPosition = cars - i,
            Distance = -8.0 * (cars - i - 1),
        }).ToArray();
        foreach (var car in Cars) car.Position = car.GridPosition;
    }

    /// <summary>
    /// Moves every car on by <paramref name="dt"/> seconds and returns the passes this made, as
    /// (overtaker, overtaken) car indexes.
    /// </summary>
    public List<(int, int)> Step(double dt)
    {
        Time += dt;
        var before = Cars.ToDictionary(c => c.Index, c => c.Position);
        foreach (var car in Cars) car.Advance(Time, dt, TotalLaps);
        var order = Cars.OrderByDescending(c => c.Distance).ToList();
        for (int p = 0; p < order.Count; p++) order[p].Position = p + 1;
        var passes = new List<(int, int)>();
        foreach (var a in Cars)
            foreach (var b in Cars)
                if (before[a.Index] > before[b.Index] && a.Position < b.Position) passes.Add((a.Index, b.Index));
        return passes;
    }

    /// <summary>Time gap from <paramref name="behind"/> to <paramref name="ahead"/> at this car's speed, in ms.</summary>
    public static long GapMs(Car behind, Car ahead) =>
        (long)Math.Max(0, (ahead.Distance - behind.Distance) / behind.Speed * 1000);
}

internal sealed class Car
{
    public int Index, TeamId, RaceNumber, GridPosition, Position;
    public string Name = "";
    public double BaseSpeed, Distance, Speed, Acceleration;
    public int Lap = 1, Sector;
    public double LapStart;
    public long LastLapMs, Sector1Ms, Sector2Ms;
    public bool Finished;

    public double LapDistance => Distance - (Lap - 1) * Race.TrackLength;

    /// <summary>
    /// Speed varies along the lap, slower in the three slow corners; this also varies the sectors.
    /// </summary>
    public void Advance(double now, double dt, int totalLaps)
    {
        if (Finished) return;
        double phase = 2 * Math.PI * Math.Max(0, LapDistance) / Race.TrackLength;
        double speed = BaseSpeed * (1 + 0.2 * Math.Sin(3 * phase));
        Acceleration = (speed - Speed) / dt;
        Speed = speed;
        Distance += Speed * dt;
        // Events are timed back to the moment the line was crossed within this tick.
        double CrossedAt(double boundary) => now - (LapDistance - boundary) / Speed;
        if (Sector == 0 && LapDistance >= Race.TrackLength / 3)
        {
            Sector1Ms = (long)((CrossedAt(Race.TrackLength / 3) - LapStart) * 1000);
            Sector = 1;
        }
        if (Sector == 1 && LapDistance >= 2 * Race.TrackLength / 3)
        {
            Sector2Ms = (long)((CrossedAt(2 * Race.TrackLength / 3) - LapStart) * 1000) - Sector1Ms;
            Sector = 2;
        }
        if (LapDistance >= Race.TrackLength)
        {
            double crossed = CrossedAt(Race.TrackLength);
            LastLapMs = (long)((crossed - LapStart) * 1000);
            if (Lap == totalLaps) { Finished = true; return; }
            Lap++;
            LapStart = crossed;
            Sector = 0;
            Sector1Ms = Sector2Ms = 0;
        }
    }
}
