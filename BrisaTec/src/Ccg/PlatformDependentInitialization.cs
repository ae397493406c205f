/*
 * Provides an empty Init method and empty nested generic classes.
 */
using BrisaTec.Util;
using UnityEngine;

namespace BrisaTec.Ccg {
 public class PlatformDependentInitialization
 {
 public static void Init ()
 {}

 public class Test<T,U>
 {
  public class Nested<V>
  {}
 }
 }
}
