/*
 * Copies the null-terminated byte string whose pointer opens a NativeBuffer into a managed String.
 */
using System;

namespace certstoreupdater
{
    public class MarshalString
    {
        public unsafe static String convert(NativeBuffer* s)
        {
            sbyte* data = *(sbyte**) s;
            return new String(data);
        }      
    }
}
