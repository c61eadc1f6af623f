using LPRCore;

// A plug-in for LPRCore 1.x.
[assembly: LPRCorePlugin]
[assembly: LPRCoreCompatibility("1.0.0.0", true, "2.0.0.0", false)]
