/*
 * Named HRESULT codes; the unchecked cast stores the high-bit failure value as a negative int.
 */
namespace BrisaTec.Util {
	// https://docs.microsoft.com/en-us/windows/win32/seccrypto/common-hresult-values
	// https://www.hresult.info/FACILITY_WINDOWS
	public enum HResultValue {
		OK = 0x00000000,
		SharingViolation = unchecked((int)0x80070020),
	}
}
