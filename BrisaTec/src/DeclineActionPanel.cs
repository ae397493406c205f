/*
 * Panel type that adds only a Button reference to XPanel.
 */
using BrisaTec.Util;


namespace BrisaTec {
 namespace Ccg {


public class DeclineActionPanel: XPanel {
 public ProxyButton Button;

 public DeclineActionPanel () {
 }

}


 }
}
