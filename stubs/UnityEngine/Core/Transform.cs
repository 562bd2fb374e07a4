// Stand-in for the Unity engine (UnityEngine.dll): Transform with a real hierarchy and local/world pose.
using System;
using System.Collections;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space { World, Self }

    public class Transform : Component, IEnumerable
    {
        [NonSerialized] internal Transform m_Parent;
        [NonSerialized] internal readonly List<Transform> m_Children = new List<Transform>();
        internal Vector3 m_LocalPosition;
        internal Quaternion m_LocalRotation = Quaternion.identity;
        internal Vector3 m_LocalScale = Vector3.one;
        [NonSerialized] bool m_Dirty = true, m_InvDirty = true;
        [NonSerialized] Matrix4x4 m_L2W, m_W2L;
        [NonSerialized] Quaternion m_Rot;

        // World pose is cached; a change marks the node and its subtree (a dirty node's subtree is always dirty).
        internal void MarkDirty()
        {
            if (m_Dirty) return;
            m_Dirty = m_InvDirty = true;
            foreach (var c in m_Children) c.MarkDirty();
        }
        void Refresh()
        {
            if (!m_Dirty) return;
            var local = Matrix4x4.TRS(m_LocalPosition, m_LocalRotation, m_LocalScale);
            if (m_Parent == null) { m_L2W = local; m_Rot = m_LocalRotation; }
            else { m_L2W = m_Parent.localToWorldMatrix * local; m_Rot = m_Parent.rotation * m_LocalRotation; }
            m_Dirty = false; m_InvDirty = true;
        }
        static Quaternion Inv(Quaternion q) => new Quaternion(-q.x, -q.y, -q.z, q.w);

        public Matrix4x4 localToWorldMatrix { get { Refresh(); return m_L2W; } }
        public Matrix4x4 worldToLocalMatrix
        {
            get { Refresh(); if (m_InvDirty) { m_W2L = m_L2W.inverse; m_InvDirty = false; } return m_W2L; }
        }

        public Vector3 localPosition { get => m_LocalPosition; set { m_LocalPosition = value; MarkDirty(); } }
        public Quaternion localRotation { get => m_LocalRotation; set { m_LocalRotation = Quaternion.Normalize(value); MarkDirty(); } }
        public Vector3 localScale { get => m_LocalScale; set { m_LocalScale = value; MarkDirty(); } }

        public Vector3 position
        {
            get { Refresh(); return m_L2W.GetPosition(); }
            set => localPosition = m_Parent == null ? value : m_Parent.worldToLocalMatrix.MultiplyPoint3x4(value);
        }
        public Quaternion rotation
        {
            get { Refresh(); return m_Rot; }
            set => localRotation = m_Parent == null ? value : Inv(m_Parent.rotation) * value;
        }
        public Vector3 eulerAngles { get => rotation.eulerAngles; set => rotation = Quaternion.Euler(value); }
        public Vector3 lossyScale
        {
            // Multiplies the local scales up the chain and ignores rotation. Under a rotated
            // parent with non-uniform scale, this differs from Unity, which derives lossyScale
            // from the world matrix.
            get { Vector3 s = m_LocalScale; for (var p = m_Parent; p != null; p = p.m_Parent) s = Vector3.Scale(s, p.m_LocalScale); return s; }
        }
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 right => rotation * Vector3.right;
        public Vector3 up => rotation * Vector3.up;

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation) { this.position = position; this.rotation = rotation; }

        public Vector3 TransformPoint(Vector3 p) => localToWorldMatrix.MultiplyPoint3x4(p);
        public Vector3 InverseTransformPoint(Vector3 p) => worldToLocalMatrix.MultiplyPoint3x4(p);

        public void Rotate(Vector3 eulers, Space relativeTo = Space.Self)
        {
            var q = Quaternion.Euler(eulers);
            if (relativeTo == Space.Self) localRotation = m_LocalRotation * q;
            else rotation = q * rotation;
        }
        public void LookAt(Vector3 worldPosition) => LookAt(worldPosition, Vector3.up);
        public void LookAt(Vector3 worldPosition, Vector3 worldUp)
        {
            Vector3 d = worldPosition - position;
            if (d.sqrMagnitude > 1e-12f) rotation = Quaternion.LookRotation(d, worldUp);
        }

        // ---- Hierarchy ----------------------------------------------------------
        public Transform parent => m_Parent;
        public Transform root { get { var t = this; while (t.m_Parent != null) t = t.m_Parent; return t; } }
        public int childCount => m_Children.Count;
        public Transform GetChild(int index) => m_Children[index];
        public IEnumerator GetEnumerator() => m_Children.ToArray().GetEnumerator();
        public bool IsChildOf(Transform parent) { for (var t = this; t != null; t = t.m_Parent) if (t == parent) return true; return false; }

        /// <summary>
        /// parent has no setter here and SetParent always takes worldPositionStays. Unity also lets
        /// code assign parent or call SetParent with one argument, both of which keep the world
        /// pose.
        /// </summary>
        public void SetParent(Transform p, bool worldPositionStays)
        {
            if (p == m_Parent) return;
            if (p != null && p.IsChildOf(this)) { Debug.LogError("Cannot make a transform a child of itself."); return; }
            Vector3 wp = worldPositionStays ? position : default, ws = worldPositionStays ? lossyScale : default;
            Quaternion wr = worldPositionStays ? rotation : default;
            bool was = m_GameObject.activeInHierarchy;
            SetParentRaw(p);
            if (worldPositionStays)
            {
                m_LocalPosition = p == null ? wp : p.worldToLocalMatrix.MultiplyPoint3x4(wp);
                m_LocalRotation = p == null ? wr : Inv(p.rotation) * wr;
                Vector3 ps = p == null ? Vector3.one : p.lossyScale;
                m_LocalScale = new Vector3(Div(ws.x, ps.x), Div(ws.y, ps.y), Div(ws.z, ps.z));
            }
            MarkDirty();
            m_GameObject.ActivationChanged(was);
        }
        static float Div(float a, float b) => b == 0f ? a : a / b;
        internal void SetParentRaw(Transform p)
        {
            m_Parent?.m_Children.Remove(this);
            m_Parent = p;
            p?.m_Children.Add(this);
            MarkDirty();
        }

        public Transform Find(string n)
        {
            Transform t = this;
            foreach (var part in n.Split('/'))
            {
                Transform hit = null;
                foreach (var c in t.m_Children) if (c.name == part) { hit = c; break; }
                if (hit == null) return null;
                t = hit;
            }
            return t;
        }

        // AddComponent of a Transform subclass (RectTransform) takes the old one's place, pose and hierarchy.
        internal static Transform Replace(GameObject go, Type t)
        {
            var old = go.m_Transform;
            var n = (Transform)Activator.CreateInstance(t, true);
            n.m_GameObject = go;
            n.m_LocalPosition = old.m_LocalPosition; n.m_LocalRotation = old.m_LocalRotation; n.m_LocalScale = old.m_LocalScale;
            n.m_Parent = old.m_Parent;
            if (old.m_Parent != null) old.m_Parent.m_Children[old.m_Parent.m_Children.IndexOf(old)] = n;
            foreach (var c in old.m_Children) { c.m_Parent = n; n.m_Children.Add(c); }
            old.m_Children.Clear(); old.m_Parent = null;
            go.m_Components[0] = n; go.m_Transform = n;
            old.m_Destroyed = true;
            n.m_Dirty = false; n.MarkDirty();
            n.OnEngineAttach();
            return n;
        }
    }
}
