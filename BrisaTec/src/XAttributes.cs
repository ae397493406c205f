/*
 * Declares marker attributes that carry no behavior and take effect only where something reads
 * them through reflection. Readable alone holds data, a settable MaxLen. With Inherited = false,
 * it does not pass to derived classes or overriding members.
 */
using System;

using BrisaTec.Util;


[AttributeUsage(AttributeTargets.All)]
public class OmitFromChecksum : Attribute
{
}


[AttributeUsage(AttributeTargets.All)]
public class SerializeToJson : Attribute
{
}


[AttributeUsage(AttributeTargets.All)]
public class OmitIfDefault : Attribute
{
}


[AttributeUsage(AttributeTargets.All)]
public class PasswordField : Attribute
{
}


[AttributeUsage(AttributeTargets.All)]
public class DoNotTransmit : Attribute
{
}


[AttributeUsage(AttributeTargets.All)]
public class DoNotPersist : Attribute
{
}


[AttributeUsage(AttributeTargets.All, Inherited = false)]
public class Readable : Attribute
{
  private int maxlen;
  
  public int MaxLen
  {
    get { return maxlen; }
    set { maxlen = value; }
  }
}


[AttributeUsage(AttributeTargets.All)]
public class Encrypt : Attribute
{
}
