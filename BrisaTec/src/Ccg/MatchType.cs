/*
 * Game modes with values 0 through 12, some written in hex.
 */
namespace BrisaTec.Ccg {
/// <summary>
/// Different modes of the game
/// </summary>
public enum MatchType {
    None = 0x0,    
    Demo = 0x1,        
    Practice = 0x2,    
    Story = 0x3,       
    Brawl = 0x4,       
    Gauntlet = 0x5,
    Versus = 0x6,      
    Ranked = 0x7,      
    Arena = 0x8,       
    TwoHG = 0x9,       
    Puzzle = 0xa,       
    Trials = 0xB,      
    Tourney = 0xc,     

    /// <summary>
    /// Equals the number of modes before it, None included, so it must grow when a mode is added.
    /// </summary>
    Count = 13,       
}
}
