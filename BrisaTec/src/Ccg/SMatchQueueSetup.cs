using System;
using BrisaTec.Util;

namespace BrisaTec.Ccg {
/// <summary>
/// consist of different maps with types of the games
/// </summary>
public enum MatchQueueType {
    /// <summary>
    /// Last is a sentinel equal to the number of queue types.
    /// </summary>
    OneV1 = 0,
    Arena = 1,
    TwoHG = 2,
    TwoHGvsAi = 3,
    OneV1_AiOnly = 4,

    Last = 5,
}

/// <summary>
/// AllowAny combines AllowAi and AllowPlayer so one test covers both.
/// </summary>
[Flags]
public enum MatchFlags {
    AllowAi = 1 << 0,
    AllowPlayer = 1 << 1,
    QMode = 1 << 2,
    AllowQmode = 1 << 3,
    AllowExpandedWindow = 1 << 4,

    AllowAny = AllowAi | AllowPlayer,
}
}
