/*
 * Story trigger points: an intro, two outros, eight numbered script slots from 3 to 10, and a
 * test.
 */
namespace BrisaTec.Ccg {
public enum StoryTriggerEvent {
    Intro = 0,
    OutroWin = 1,
    OutroLose = 2,
    Script0 = 3,
    Script1 = 4,
    Script2 = 5,
    Script3 = 6,
    Script4 = 7,
    Script5 = 8,
    Script6 = 9,
    Script7 = 10,
    Test = 11,
}
}
