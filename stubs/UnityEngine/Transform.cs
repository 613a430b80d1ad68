// A plain stand-in of the Unity engine holding only the members this mod calls, so that its code runs;
// not the real Unity engine. This file: the transform hierarchy (parent, children, local and world pose).
using System.Collections.Generic;

namespace UnityEngine
{
    public enum Space
    {
        World,
        Self,
    }

    public class Transform : Component
    {
        internal Transform parentNode;
        internal readonly List<Transform> children = new List<Transform>();

        public Vector3 localPosition { get; set; }
        public Quaternion localRotation { get; set; } = Quaternion.identity;
        public Vector3 localScale { get; set; } = Vector3.one;

        public Transform parent => parentNode;

        public Transform root
        {
            get
            {
                Transform node = this;
                while (node.parentNode != null) node = node.parentNode;
                return node;
            }
        }

        public int childCount => children.Count;
        public Transform GetChild(int index) => children[index];
        /// <summary>
        /// A root transform always answers 0 in this stub. Unity gives a root its index among the
        /// scene's root objects.
        /// </summary>
        public int GetSiblingIndex() => parentNode == null ? 0 : parentNode.children.IndexOf(this);

        public Vector3 position
        {
            get => parentNode == null ? localPosition : parentNode.TransformPoint(localPosition);
            set => localPosition = parentNode == null ? value : parentNode.InverseTransformPoint(value);
        }

        public Quaternion rotation
        {
            get => parentNode == null ? localRotation : parentNode.rotation * localRotation;
            set => localRotation = parentNode == null ? value : Quaternion.Inverse(parentNode.rotation) * value;
        }

        public Vector3 eulerAngles => rotation.eulerAngles;
        public Vector3 localEulerAngles => localRotation.eulerAngles;
        public Vector3 lossyScale => parentNode == null ? localScale : Vector3.Scale(parentNode.lossyScale, localScale);
        public Vector3 forward => rotation * Vector3.forward;
        public Vector3 up => rotation * Vector3.up;
        public Vector3 right => rotation * Vector3.right;

        public Matrix4x4 localToWorldMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.TRS(localPosition, localRotation, localScale);
                return parentNode == null ? local : parentNode.localToWorldMatrix * local;
            }
        }

        public Matrix4x4 worldToLocalMatrix
        {
            get
            {
                Matrix4x4 local = Matrix4x4.Scale(Divide(Vector3.one, localScale)) * Matrix4x4.TRS(Vector3.zero, Quaternion.Inverse(localRotation), Vector3.one) *
                                  Matrix4x4.TRS(-localPosition, Quaternion.identity, Vector3.one);
                return parentNode == null ? local : local * parentNode.worldToLocalMatrix;
            }
        }

        // Each level maps a point of its own space into its parent's: scale, then rotate, then move.
        public Vector3 TransformPoint(Vector3 position)
        {
            Vector3 inParent = localPosition + localRotation * Vector3.Scale(localScale, position);
            return parentNode == null ? inParent : parentNode.TransformPoint(inParent);
        }

        public Vector3 InverseTransformPoint(Vector3 position)
        {
            Vector3 inParent = parentNode == null ? position : parentNode.InverseTransformPoint(position);
            return Divide(Quaternion.Inverse(localRotation) * (inParent - localPosition), localScale);
        }

        public Vector3 TransformDirection(Vector3 direction) => rotation * direction;
        public Vector3 InverseTransformDirection(Vector3 direction) => Quaternion.Inverse(rotation) * direction;

        public Vector3 TransformVector(Vector3 vector)
        {
            Vector3 inParent = localRotation * Vector3.Scale(localScale, vector);
            return parentNode == null ? inParent : parentNode.TransformVector(inParent);
        }

        public Vector3 InverseTransformVector(Vector3 vector)
        {
            Vector3 inParent = parentNode == null ? vector : parentNode.InverseTransformVector(vector);
            return Divide(Quaternion.Inverse(localRotation) * inParent, localScale);
        }

        // World position, rotation and scale in one walk up the hierarchy (the scale as lossyScale).
        internal void World(out Vector3 position, out Quaternion rotation, out Vector3 scale)
        {
            if (parentNode == null)
            {
                position = localPosition;
                rotation = localRotation;
                scale = localScale;
                return;
            }
            parentNode.World(out Vector3 parentPosition, out Quaternion parentRotation, out Vector3 parentScale);
            position = parentPosition + parentRotation * Vector3.Scale(parentScale, localPosition);
            rotation = parentRotation * localRotation;
            scale = Vector3.Scale(parentScale, localScale);
        }

        internal static Vector3 Divide(Vector3 a, Vector3 b) => new Vector3(a.x / b.x, a.y / b.y, a.z / b.z);

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            bool wasActive = gameObject.activeInHierarchy;
            Vector3 worldPosition = position, worldScale = lossyScale;
            Quaternion worldRotation = rotation;
            parentNode?.children.Remove(this);
            parentNode = parent;
            parent?.children.Add(this);
            if (worldPositionStays)
            {
                position = worldPosition;
                rotation = worldRotation;
                localScale = parent == null ? worldScale : Divide(worldScale, parent.lossyScale);
            }
            if (wasActive != gameObject.activeInHierarchy) Scene.Refresh(gameObject);
        }

        public void SetPositionAndRotation(Vector3 position, Quaternion rotation)
        {
            this.position = position;
            this.rotation = rotation;
        }

        // Instantiate: an unparented copy takes the original's world pose.
        internal void CopyWorldPose(Transform original)
        {
            localPosition = original.position;
            localRotation = original.rotation;
            localScale = original.lossyScale;
        }

        // A child by name, or by a path of names such as "a/b/c".
        public Transform Find(string n)
        {
            Transform node = this;
            foreach (string part in n.Split('/'))
            {
                node = node.children.Find(child => child.name == part);
                if (node == null) return null;
            }
            return node;
        }

        public bool IsChildOf(Transform parent)
        {
            for (Transform node = this; node != null; node = node.parentNode)
                if (node == parent) return true;
            return false;
        }

        public void Rotate(Vector3 axis, float angle, Space relativeTo)
        {
            // Kept of unit length, as turning a part again and again frame after frame would otherwise
            // let rounding build up.
            if (relativeTo == Space.Self) localRotation = Quaternion.Normalized(localRotation * Quaternion.AngleAxis(angle, axis));
            else rotation = Quaternion.Normalized(Quaternion.AngleAxis(angle, axis) * rotation);
        }

        public void Rotate(float xAngle, float yAngle, float zAngle) => localRotation *= Quaternion.Euler(xAngle, yAngle, zAngle);
    }
}
