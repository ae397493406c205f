/*
 * Declares BinaryRawImage, a RawImage subclass that adds no members.
 */
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.Rendering;
using UnityEngine.Networking;

public class BinaryRawImage : RawImage {
}
