// SCAFFOLD: replace every throwing body with the real code.
using System;
using System.Collections.Generic;
using System.IO;
using UnityEngine;

namespace LiveryStudio
{
    public static class AutosaveStore
    {
        public static string NewSlot(string root, DateTime now) { throw new NotImplementedException("scaffold"); }
        public static string Begin(string slot) { throw new NotImplementedException("scaffold"); }
        public static void Publish(string slot) { throw new NotImplementedException("scaffold"); }
        public static void Prune(string root, string keep, int count) { throw new NotImplementedException("scaffold"); }
        public static void Remove(string slot) { throw new NotImplementedException("scaffold"); }
        public static IEnumerable<string> Leftovers(string root, string current) { throw new NotImplementedException("scaffold"); }
        public static bool Due(float sinceChange, float sinceSave) { throw new NotImplementedException("scaffold"); }
    }
}
