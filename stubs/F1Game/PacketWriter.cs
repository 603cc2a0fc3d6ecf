// STAND-IN part of stubs/F1Game: writes the race state as F1 25 UDP packets (packet format 2025),
// field by field in the order of the game's published structures, little-endian.
namespace IxmeFen.Stubs.F1Game;

/// <summary>
/// Builds one datagram per packet type. Each starts with the 29-byte header and holds 22 car
/// entries; the entries past the race's cars stay zero, as the game sends them.
/// </summary>
internal sealed class PacketWriter
{
    private const int GridSize = 22;
    private const double Gravity = 9.81;
    private readonly Race _race;
    private readonly ulong _sessionUid;
    private uint _frame;

    public PacketWriter(Race race, ulong sessionUid)
    {
        _race = race;
        _sessionUid = sessionUid;
    }

    private BinaryWriter Start(byte packetId, out MemoryStream stream)
    {
        stream = new MemoryStream();
        var w = new BinaryWriter(stream);
        w.Write((ushort)2025);      // packetFormat
        w.Write((byte)25);          // gameYear
        w.Write((byte)1);           // gameMajorVersion
        w.Write((byte)10);          // gameMinorVersion
        w.Write((byte)1);           // packetVersion
        w.Write(packetId);
        w.Write(_sessionUid);
        w.Write((float)_race.Time); // sessionTime
        w.Write(_frame);            // frameIdentifier
        w.Write(_frame++);          // overallFrameIdentifier
        w.Write((byte)0);           // playerCarIndex
        w.Write((byte)255);         // secondaryPlayerCarIndex: none
        return w;
    }

    private static byte[] Finish(BinaryWriter w, MemoryStream stream, int carsWritten, int entrySize, int tail = 0)
    {
        w.Write(new byte[(GridSize - carsWritten) * entrySize + tail]);
        return stream.ToArray();
    }

    /// <summary>Packet 0: world position on a circle, velocity, direction, g-forces and yaw.</summary>
    public byte[] Motion()
    {
        var w = Start(0, out var stream);
        double radius = Race.TrackLength / (2 * Math.PI);
        foreach (var car in _race.Cars)
        {
            double angle = 2 * Math.PI * car.LapDistance / Race.TrackLength;
            double forwardX = -Math.Sin(angle), forwardZ = Math.Cos(angle);
            w.Write((float)(radius * Math.Cos(angle))); w.Write(0f); w.Write((float)(radius * Math.Sin(angle)));
            w.Write((float)(car.Speed * forwardX)); w.Write(0f); w.Write((float)(car.Speed * forwardZ));
            w.Write((short)(forwardX * 32767)); w.Write((short)0); w.Write((short)(forwardZ * 32767));
            w.Write((short)(Math.Cos(angle) * 32767)); w.Write((short)0); w.Write((short)(Math.Sin(angle) * 32767));
            w.Write((float)(car.Speed * car.Speed / radius / Gravity));                 // gForceLateral
            w.Write((float)(car.Acceleration / Gravity));                                // gForceLongitudinal
            w.Write(1f);                                                                // gForceVertical
            w.Write((float)Math.Atan2(forwardX, forwardZ));                            // yaw
            w.Write(0f); w.Write(0f);                                                   // pitch, roll
        }
        return Finish(w, stream, _race.Cars.Length, 60);
    }

    /// <summary>Packet 2: lap and sector times, gaps, distances, position and status.</summary>
    public byte[] LapData()
    {
        var w = Start(2, out var stream);
        var byPosition = _race.Cars.OrderBy(c => c.Position).ToArray();
        foreach (var car in _race.Cars)
        {
            long front = car.Position > 1 ? Race.GapMs(car, byPosition[car.Position - 2]) : 0;
            long leader = car.Position > 1 ? Race.GapMs(car, byPosition[0]) : 0;
            w.Write((uint)car.LastLapMs);
            w.Write((uint)((_race.Time - car.LapStart) * 1000));   // currentLapTimeInMS
            WriteMinutesAndMs(w, car.Sector1Ms);
            WriteMinutesAndMs(w, car.Sector2Ms);
            WriteMinutesAndMs(w, front);                            // deltaToCarInFront
            WriteMinutesAndMs(w, leader);                           // deltaToRaceLeader
            w.Write((float)car.LapDistance);
            w.Write((float)car.Distance);                           // totalDistance
            w.Write(0f);                                            // safetyCarDelta
            w.Write((byte)car.Position);
            w.Write((byte)car.Lap);
            w.Write((byte)0);                                       // pitStatus: none
            w.Write((byte)0);                                       // numPitStops
            w.Write((byte)car.Sector);
            w.Write((byte)0);                                       // currentLapInvalid
            w.Write((byte)0);                                       // penalties
            w.Write((byte)0); w.Write((byte)0);                     // totalWarnings, cornerCuttingWarnings
            w.Write((byte)0); w.Write((byte)0);                     // unserved drive-through, stop-go
            w.Write((byte)car.GridPosition);
            w.Write((byte)4);                                       // driverStatus: on track
            w.Write((byte)2);                                       // resultStatus: active
            w.Write((byte)0);                                       // pitLaneTimerActive
            w.Write((ushort)0); w.Write((ushort)0);                 // pitLaneTimeInLaneInMS, pitStopTimerInMS
            w.Write((byte)0);                                       // pitStopShouldServePen
            w.Write(0f); w.Write((byte)255);                        // speedTrapFastestSpeed, -Lap
        }
        return Finish(w, stream, _race.Cars.Length, 57, tail: 2);   // timeTrialPBCarIdx, RivalCarIdx
    }

    private static void WriteMinutesAndMs(BinaryWriter w, long ms)
    {
        w.Write((ushort)(ms % 60000));
        w.Write((byte)(ms / 60000));
    }

    /// <summary>Packet 6: speed, pedals, gear, rpm, temperatures and pressures.</summary>
    public byte[] CarTelemetry()
    {
        var w = Start(6, out var stream);
        foreach (var car in _race.Cars)
        {
            double kph = car.Speed * 3.6;
            int gear = Math.Clamp((int)(kph / 40) + 1, 1, 8);
            bool braking = car.Acceleration < 0;
            w.Write((ushort)kph);
            w.Write(braking ? 0.2f : 1f);                          // throttle
            w.Write(0.1f);                                          // steer
            w.Write(braking ? 0.6f : 0f);                           // brake
            w.Write((byte)0);                                       // clutch
            w.Write((sbyte)gear);
            w.Write((ushort)Math.Min(12500, 6000 + (kph % 40) * 160)); // engineRPM
            w.Write((byte)0);                                       // drs
            w.Write((byte)50); w.Write((ushort)0);                  // revLightsPercent, -BitValue
            for (int i = 0; i < 4; i++) w.Write((ushort)(braking ? 650 : 450));
            for (int i = 0; i < 4; i++) w.Write((byte)95);          // tyre surface temperature
            for (int i = 0; i < 4; i++) w.Write((byte)100);         // tyre inner temperature
            w.Write((ushort)105);                                   // engineTemperature
            for (int i = 0; i < 4; i++) w.Write(23.5f);             // tyre pressures
            w.Write(new byte[4]);                                   // surface types: tarmac
        }
        return Finish(w, stream, _race.Cars.Length, 60, tail: 3);  // MFD panels, suggested gear
    }

    /// <summary>Packet 1: weather, temperatures, laps, track length, race type and one marshal zone.</summary>
    public byte[] Session()
    {
        var w = Start(1, out var stream);
        w.Write((byte)1);                       // weather: light cloud
        w.Write((sbyte)31); w.Write((sbyte)24); // track, air temperature
        w.Write((byte)_race.TotalLaps);
        w.Write((ushort)Race.TrackLength);
        w.Write((byte)15);                      // sessionType: race
        w.Write((sbyte)0);                      // trackId
        w.Write((byte)0);                       // formula: F1 modern
        w.Write((ushort)3600); w.Write((ushort)3600); // sessionTimeLeft, sessionDuration
        w.Write((byte)80);                      // pitSpeedLimit
        w.Write((byte)0); w.Write((byte)0);     // gamePaused, isSpectating
        w.Write((byte)255); w.Write((byte)0);   // spectatorCarIndex, sliProNativeSupport
        w.Write((byte)1);                       // numMarshalZones
        w.Write(0.5f); w.Write((sbyte)1);       // the zone at half distance shows green
        w.Write(new byte[20 * 5]);              // unused marshal zones
        w.Write((byte)0); w.Write((byte)0);     // safetyCarStatus, networkGame
        w.Write((byte)2);                       // numWeatherForecastSamples
        foreach (var (offset, rain) in new[] { (0, 5), (10, 12) })
        {
            w.Write((byte)15); w.Write((byte)offset); w.Write((byte)1);
            w.Write((sbyte)31); w.Write((sbyte)0); w.Write((sbyte)24); w.Write((sbyte)0);
            w.Write((byte)rain);
        }
        w.Write(new byte[62 * 8]);              // unused forecast samples
        w.Write(new byte[77]);                  // accuracy, assists, rules and weekend settings
        w.Write((float)(Race.TrackLength / 3)); w.Write((float)(2 * Race.TrackLength / 3)); // sector 2, 3 starts
        return stream.ToArray();
    }

    /// <summary>Packet 4: active car count and each car's team, number, name and livery.</summary>
    public byte[] Participants()
    {
        var w = Start(4, out var stream);
        w.Write((byte)_race.Cars.Length);       // numActiveCars
        foreach (var car in _race.Cars)
        {
            w.Write((byte)(car.Index == 0 ? 0 : 1)); // aiControlled
            w.Write((byte)car.Index);           // driverId
            w.Write((byte)255);                 // networkId
            w.Write((byte)car.TeamId);
            w.Write((byte)0);                   // myTeam
            w.Write((byte)car.RaceNumber);
            w.Write((byte)1);                   // nationality
            var name = new byte[32];
            System.Text.Encoding.UTF8.GetBytes(car.Name, name);
            w.Write(name);
            w.Write((byte)1); w.Write((byte)1); // yourTelemetry, showOnlineNames
            w.Write((ushort)0);                 // techLevel
            w.Write((byte)1);                   // platform
            w.Write((byte)2);                   // numColours
            w.Write((byte)(40 + car.TeamId * 20)); w.Write((byte)60); w.Write((byte)(200 - car.TeamId * 15));
            w.Write((byte)255); w.Write((byte)255); w.Write((byte)255);
            w.Write(new byte[2 * 3]);           // unused colours
        }
        return Finish(w, stream, _race.Cars.Length, 57);
    }

    /// <summary>Packet 7: fuel, tyre compound and age, and ERS.</summary>
    public byte[] CarStatus()
    {
        var w = Start(7, out var stream);
        foreach (var car in _race.Cars)
        {
            double fuel = 30 - 1.6 * (car.Distance / Race.TrackLength);
            w.Write((byte)1); w.Write((byte)0);     // tractionControl, antiLockBrakes
            w.Write((byte)1); w.Write((byte)56);    // fuelMix, frontBrakeBias
            w.Write((byte)0);                       // pitLimiterStatus
            w.Write((float)fuel); w.Write(110f);    // fuelInTank, fuelCapacity
            w.Write((float)(fuel / 1.6));           // fuelRemainingLaps
            w.Write((ushort)13000); w.Write((ushort)4000); w.Write((byte)8); // max, idle rpm, gears
            w.Write((byte)0); w.Write((ushort)0);   // drsAllowed, drsActivationDistance
            bool soft = car.Index % 2 == 0;
            w.Write((byte)(soft ? 17 : 18));        // actual compound: C4, C3
            w.Write((byte)(soft ? 16 : 17));        // visual compound: soft, medium
            w.Write((byte)(car.Lap - 1));           // tyresAgeLaps
            w.Write((sbyte)1);                      // vehicleFiaFlags: green
            w.Write(560000f); w.Write(120000f);     // enginePowerICE, -MGUK
            w.Write((float)(3000000 - 200000 * (car.Lap - 1)));  // ersStoreEnergy
            w.Write((byte)1);                       // ersDeployMode
            w.Write(150000f); w.Write(0f); w.Write(250000f);     // harvested MGUK, MGUH, deployed
            w.Write((byte)0);                       // networkPaused
        }
        return Finish(w, stream, _race.Cars.Length, 55);
    }

    /// <summary>Packet 3: a four-letter event code and its details; OVTK carries two car indexes.</summary>
    public byte[] Event(string code, byte first, byte second)
    {
        var w = Start(3, out var stream);
        w.Write(System.Text.Encoding.ASCII.GetBytes(code));
        w.Write(first); w.Write(second);
        w.Write(new byte[10]);                      // rest of the event details union
        return stream.ToArray();
    }
}
