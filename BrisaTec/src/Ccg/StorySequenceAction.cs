/*
 * Steps of a story sequence: start, skip or finish.
 */
namespace BrisaTec.Ccg {
public enum StorySequenceAction {
    Start,
    Skip,
    Finish,
}
}
