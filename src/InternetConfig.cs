namespace RemoteLaptop.Core;

/// <summary>Where the internet reach goes: the relay, the STUN servers and the punch's time limits.</summary>
public sealed class InternetConfig
{
    /// <summary>URL prefix of the relay; the PC joins RelayBase + room + "?role=pc".</summary>
    public string RelayBase { get; set; } = "wss://relay.example/";

    /// <summary>STUN servers as "host:port", asked in order.</summary>
    public string[] Stun { get; set; } = { "stun.example:3478", "stun2.example:3478" };

    public int StunMs { get; set; } = 1500;

    /// <summary>Also offer this PC's LAN addresses as punch candidates.</summary>
    public bool IncludeLocal { get; set; } = true;

    public int PunchMs { get; set; } = 10_000;
}
