/*
 * Navigation buttons, where None is zero and Settings and Back follow as 1 and 2.
 */
namespace BrisaTec.Ccg {
public enum NavButtonType {
    None = 0,
    Settings,
    Back,
}
}
