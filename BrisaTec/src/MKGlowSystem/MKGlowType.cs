/*
 * Glow modes: selective glow on chosen objects, or glow over the full screen.
 */
namespace MKGlowSystem {

	public enum MKGlowType{
		Selective,
		Fullscreen		
	};
	
}
