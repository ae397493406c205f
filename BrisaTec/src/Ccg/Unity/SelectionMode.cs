using System;
using BrisaTec.Ccg;

namespace BrisaTec.Ccg {
/// <summary>
/// Toggle has no implementation yet.
/// </summary>
public enum SelectionMode {
    None = 0,    // nothing is selected
    Single = 1,  // only one item can be selected at a time. further selections will unselect the current selection
    Toggle = 2,  // not yet implemented
}
}
