/*
 * A four-byte sequential struct that holds one int; CopyFrom copies that int between two pointers.
 */
using System.Runtime.InteropServices;

namespace asn1
{
  [StructLayout(LayoutKind.Sequential, Size = 4)]
  internal struct Tag
  {
    private int m_value;

    public static unsafe void CopyFrom(Tag* target, Tag* source)
    {
      target->m_value = source->m_value;
    }
  }
}
