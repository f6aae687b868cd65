// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class SimpleZip
    {
        public static List<SimpleZip.Entry> List(byte[] zip, int maxFiles) { throw new NotImplementedException("scaffold"); }
        public static Stream Open(byte[] zip, SimpleZip.Entry e) { throw new NotImplementedException("scaffold"); }
        public static uint Crc(byte[] data) { throw new NotImplementedException("scaffold"); }
        public static byte[] Write(Dictionary<string, byte[]> files) { throw new NotImplementedException("scaffold"); }
        public class Entry
        {
            public string Name;
            public int Length;
            public uint Crc;
        }
    }
}
