// Stand-in for FishNet (FishNet.dll): SyncVar<T> and its settings — a server-owned value with change callbacks, sent to remote clients when changed.
using System;
using System.Collections.Generic;
using FishNet.Serializing;

namespace FishNet.Object.Synchronizing
{
    public struct SyncTypeSettings
    {
        /// <summary>Seconds between sends of a changed value to remote clients.</summary>
        public float SendRate;
        public SyncTypeSettings(float sendRate) { SendRate = sendRate; }
    }

    public abstract class SyncBase
    {
        public SyncTypeSettings Settings { get; }
        internal NetworkBehaviour Behaviour;
        /// <summary>Place among its behaviour's SyncVars (field order); a change crosses the wire by it.</summary>
        internal byte Index;
        internal float NextSend;

        protected SyncBase(SyncTypeSettings settings) { Settings = settings; }

        internal void Bind(NetworkBehaviour behaviour, byte index) { Behaviour = behaviour; Index = index; }

        internal abstract void Write(Writer writer);
        /// <summary>Client: takes the server's value; raise is false for the spawn payload's initial values.</summary>
        internal abstract void Read(Reader reader, bool raise);
    }

    public class SyncVar<T> : SyncBase
    {
        T _value;

        /// <summary>(previous, next, asServer)</summary>
        public event Action<T, T, bool> OnChange;

        public SyncVar() : this(default(T), default(SyncTypeSettings)) { }
        public SyncVar(T initialValue) : this(initialValue, default(SyncTypeSettings)) { }
        public SyncVar(SyncTypeSettings settings) : this(default(T), settings) { }
        public SyncVar(T initialValue, SyncTypeSettings settings) : base(settings) { _value = initialValue; }

        /// <summary>Values set before the object is spawned are its initial values and raise nothing. Once it is
        /// spawned, a server change raises OnChange as server and, on a host whose client sees the object, as client.</summary>
        public T Value
        {
            get => _value;
            set
            {
                if (EqualityComparer<T>.Default.Equals(_value, value)) return;
                T prev = _value;
                _value = value;
                if (Behaviour == null || !Behaviour.IsServerInitialized) return;
                Behaviour.NetworkManager.ServerManager.MarkDirty(this);
                OnChange?.Invoke(prev, value, true);
                if (Behaviour.IsClientInitialized) OnChange?.Invoke(prev, value, false);
            }
        }

        internal override void Write(Writer writer) => Boxed.Write(writer, typeof(T), _value);

        internal override void Read(Reader reader, bool raise)
        {
            T next = (T)Boxed.Read(reader, typeof(T));
            if (EqualityComparer<T>.Default.Equals(_value, next)) return;
            T prev = _value;
            _value = next;
            if (raise) OnChange?.Invoke(prev, next, false);
        }
    }
}
