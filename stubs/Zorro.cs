// Stand-in for the Zorro libraries used by PEAK (Zorro.Core, Zorro.Core.Serizalization, Zorro.UI): Optionable, resource singletons, binary serialization, UI pages.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Zorro.Core
{
    [Serializable]
    public struct Optionable<T>
    {
        private bool hasValue;
        private T value;
        public bool IsSome => hasValue;
        public bool IsNone => !hasValue;
        public T Value => value;
        public static Optionable<T> Some(T value) => new() { hasValue = true, value = value };
        public static Optionable<T> None => default;
        public override string ToString() => hasValue ? $"Some({value})" : "None";
    }

    // Instance: the first live T, else a new GameObject with T kept across scene loads.
    public class RetrievableResourceSingleton<T> : MonoBehaviour where T : MonoBehaviour
    {
        static T instance;
        public static T Instance
        {
            get
            {
                if (instance == null) instance = FindFirstObjectByType<T>();
                if (instance == null) { var go = new GameObject(typeof(T).Name); DontDestroyOnLoad(go); instance = go.AddComponent<T>(); }
                return instance;
            }
        }
    }
}

namespace Zorro.Core.Serizalization
{
    public interface IBinarySerializable
    {
        void Serialize(BinarySerializer serializer);
        void Deserialize(BinaryDeserializer deserializer);
        static byte[] ToManagedArray<T>(T value) where T : IBinarySerializable { var s = new BinarySerializer(); value.Serialize(s); return s.ToArray(); }
        static T GetFromManagedArray<T>(byte[] buffer) where T : IBinarySerializable, new() { var v = new T(); v.Deserialize(new BinaryDeserializer(buffer)); return v; }
    }

    public class BinarySerializer
    {
        readonly MemoryStream stream = new();
        readonly BinaryWriter w;
        public BinarySerializer() => w = new BinaryWriter(stream);
        public void WriteUshort(ushort value) => w.Write(value);
        public void WriteInt(int value) => w.Write(value);
        public void WriteString(string value) => w.Write(value ?? "");
        public byte[] ToArray() { w.Flush(); return stream.ToArray(); }
    }

    public class BinaryDeserializer
    {
        readonly BinaryReader r;
        public BinaryDeserializer(byte[] buffer) => r = new BinaryReader(new MemoryStream(buffer));
        public ushort ReadUShort() => r.ReadUInt16();
        public int ReadInt() => r.ReadInt32();
        public string ReadString() => r.ReadString();
    }
}

namespace Zorro.UI
{
    // A page shows its GameObject while it is the handler's current page.
    public class UIPage : MonoBehaviour
    {
        public virtual void OnPageEnter() { }
        public virtual void OnPageExit() { }
    }

    public class UIPageHandler : MonoBehaviour
    {
        public UIPage currentPage { get; private set; }
        public void TransitionToPage(UIPage page)
        {
            if (page == null || page == currentPage) return;
            var old = currentPage;
            currentPage = page;
            if (old != null) { old.OnPageExit(); old.gameObject.SetActive(false); }
            page.gameObject.SetActive(true);
            page.OnPageEnter();
        }
    }
}
