using System.Collections;
using UnityEngine;
using Xunit;

namespace VikingColonies.Tests
{
    /// <summary>The engine behaviour the mod's rules rest on: rotations, the transform hierarchy, the frame loop's
    /// timing, copies made by Instantiate, and what physics queries see.</summary>
    public class EngineTests
    {
        private static void Near(Vector3 expected, Vector3 actual) =>
            Assert.True((expected - actual).magnitude < 1e-3f, $"expected {expected}, got {actual}");

        [Fact]
        public void RotationsFollowTheEngineConventions()
        {
            // Yaw turns forward (z) towards right (x); Euler applies z, then x, then y.
            Near(Vector3.right, Quaternion.Euler(0f, 90f, 0f) * Vector3.forward);
            Near(Vector3.down, Quaternion.Euler(90f, 0f, 0f) * Vector3.forward);
            var q = Quaternion.Euler(30f, 45f, 60f);
            Near(Quaternion.AngleAxis(45f, Vector3.up) * (Quaternion.AngleAxis(30f, Vector3.right) * (Quaternion.AngleAxis(60f, Vector3.forward) * Vector3.one)),
                q * Vector3.one);
            Near(new Vector3(30f, 45f, 60f), q.eulerAngles);
            var dir = new Vector3(3f, 1f, -2f);
            Near(dir.normalized, Quaternion.LookRotation(dir) * Vector3.forward);
            Assert.Equal(90f, Vector3.SignedAngle(Vector3.forward, Vector3.right, Vector3.up), 3);
        }

        [Fact]
        public void ChildrenMoveWithTheirParentAndKeepTheirWorldPoseWhenReparented()
        {
            var parent = new GameObject("parent").transform;
            parent.position = new Vector3(10f, 0f, 0f);
            parent.rotation = Quaternion.Euler(0f, 90f, 0f);
            var child = new GameObject("child").transform;
            child.SetParent(parent, false);
            child.localPosition = new Vector3(0f, 0f, 1f);

            Near(new Vector3(11f, 0f, 0f), child.position);
            Near(Vector3.right, child.forward);
            Near(new Vector3(0f, 0f, 1f), parent.InverseTransformPoint(child.position));
            Assert.Same(child, parent.Find("child"));

            child.SetParent(null);
            Near(new Vector3(11f, 0f, 0f), child.position);
            Near(new Vector3(11f, 0f, 0f), child.localPosition);
            Assert.Equal(0, parent.childCount);
        }

        private class Waiter : MonoBehaviour
        {
            public int awakes;
            public int updates;
            public bool waited;
            public bool destroyedCalled;
            public Waiter partner;

            private void Awake() => awakes++;

            private IEnumerator Start()
            {
                yield return new WaitForSeconds(1f);
                waited = true;
            }

            private void Update() => updates++;

            private void OnDestroy() => destroyedCalled = true;
        }

        [Fact]
        public void CoroutineWaitsItsSecondsAndDestroyHappensAtTheEndOfTheFrame()
        {
            var waiter = new GameObject("waiter").AddComponent<Waiter>();
            Assert.Equal(1, waiter.awakes);

            HostLoop.Run(0.9f);
            Assert.False(waiter.waited);
            Assert.True(waiter.updates > 0);
            HostLoop.Run(0.2f);
            Assert.True(waiter.waited);

            Object.Destroy(waiter.gameObject);
            Assert.True(waiter != null);
            HostLoop.Frame();
            Assert.True(waiter == null);
            Assert.True(waiter.destroyedCalled);
        }

        [Fact]
        public void InstantiateCopiesComponentsFieldsAndChildrenPointingInsideTheCopy()
        {
            var original = new GameObject("prefab");
            var child = new GameObject("part");
            child.transform.SetParent(original.transform);
            var a = original.AddComponent<Waiter>();
            var b = child.AddComponent<Waiter>();
            a.partner = b;
            a.updates = 7;

            var copy = Object.Instantiate(original, new Vector3(5f, 0f, 0f), Quaternion.identity);

            Assert.Equal("prefab(Clone)", copy.name);
            var ca = copy.GetComponent<Waiter>();
            Assert.Equal(7, ca.updates);
            Assert.Equal(a.awakes + 1, ca.awakes);
            Assert.NotSame(b, ca.partner);
            Assert.Same(copy.transform.Find("part").GetComponent<Waiter>(), ca.partner);
            Near(new Vector3(5f, 0f, 0f), copy.GetComponentsInChildren<Waiter>()[1].transform.position);
        }

        [Fact]
        public void RaysStopAtTheNearestColliderOrTheGround()
        {
            // Flat ground at 0, not a started world's terrain.
            var terrain = Physics.GroundHeight;
            Physics.GroundHeight = null;
            try
            {
                var box = new GameObject("crate");
                box.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 2f);
                box.transform.position = new Vector3(100f, 1f, 100f);

                Assert.True(Physics.Raycast(new Vector3(100f, 10f, 100f), Vector3.down, out var hit, 50f));
                Assert.Same(box.GetComponent<BoxCollider>(), hit.collider);
                Assert.Equal(8f, hit.distance, 3);
                Near(Vector3.up, hit.normal);

                Assert.True(Physics.Raycast(new Vector3(110f, 10f, 100f), Vector3.down, out hit, 50f));
                Assert.Equal(10f, hit.distance, 3);
                Assert.Single(Physics.OverlapSphere(new Vector3(100f, 1f, 101.5f), 0.6f, LayerMask.GetMask("Default")));
                Assert.Empty(Physics.OverlapSphere(new Vector3(100f, 1f, 101.7f), 0.6f, LayerMask.GetMask("Default")));
                Object.DestroyImmediate(box);
            }
            finally { Physics.GroundHeight = terrain; }
        }
    }
}
