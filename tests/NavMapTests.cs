/*
 * Builds a NavMap directly, without the running mod, around a point far from the world and tests
 * pathfinding against box-collider walls on the "piece" layer. One test expects a route that goes
 * around a wall; the other expects a failure with an empty result when the goal is boxed in. Walls
 * are destroyed in finally so leftover colliders cannot affect later tests.
 */
using UnityEngine;
using Xunit;

namespace ValheimNpc.Tests
{
    // Карта строится прямо, без запуска мода; стены — коробки на слое деталей, далеко от всего в мире.
    // Коллайдеры общие для всего процесса, поэтому эти тесты идут отдельно от остальных.
    [CollectionDefinition("navmap", DisableParallelization = true)]
    public sealed class NavMapCollection { }

    [Collection("navmap")]
    public class NavMapTests
    {
        /// <summary>
        /// From and Goal lie 5 m on either side of Center along x, so the straight line crosses the
        /// plane x = Center.x.
        /// </summary>
        private static readonly Vector3 Center = new Vector3(4000f, 0f, 4000f);
        private static readonly Vector3 From = Center + new Vector3(-5f, 0f, 0f);
        private static readonly Vector3 Goal = Center + new Vector3(5f, 0f, 0f);

        /// <summary>
        /// Only a collider is added, with no mesh.
        /// </summary>
        private static GameObject Wall(Vector3 center, Vector3 size)
        {
            var wall = new GameObject("test_wall");
            wall.layer = LayerMask.NameToLayer("piece");
            wall.transform.position = center;
            wall.AddComponent<BoxCollider>().size = size;
            return wall;
        }

        [Fact]
        public void PathGoesAroundAWall()
        {
            // Стена поперёк прямой, 8 м в длину и 3 м в высоту: не перепрыгнуть, только обойти.
            GameObject wall = Wall(Center + new Vector3(0f, 1.5f, 0f), new Vector3(0.5f, 3f, 8f));
            try
            {
                NavMap.PathJob job = new NavMap(Center, 12f).RequestPath(null, From, Goal, 0.8f, 1.8f);

                // The job is checked as done straight after RequestPath, so here the path is
                // worked out during the call.
                Assert.True(job.Done);
                Assert.True(job.Ok, job.Failure);
                Assert.Equal(From, job.Result[0]);
                // The last point must lie within 0.8 + 0.5 = 1.3 m of the goal in XZ.
                Assert.True(Utils.DistanceXZ(job.Result[job.Result.Count - 1], Goal) <= 0.8f + 0.5f);
                for (int i = 1; i < job.Result.Count; i++)
                {
                    Vector3 a = job.Result[i - 1];
                    Vector3 b = job.Result[i];
                    // A negative product means the segment crosses x = Center.x. The z at that
                    // crossing must lie beyond the wall's 4 m half-length plus a 0.25 m margin.
                    if ((a.x - Center.x) * (b.x - Center.x) < 0f)
                    {
                        float z = Mathf.Lerp(a.z, b.z, (Center.x - a.x) / (b.x - a.x));
                        Assert.True(Mathf.Abs(z - Center.z) > 4.25f, $"отрезок {a} → {b} проходит сквозь стену");
                    }
                }
            }
            finally
            {
                Object.DestroyImmediate(wall);
            }
        }

        [Fact]
        public void NoPathWhenTheGoalIsWalledIn()
        {
            // Квадрат 4 × 4 м из стен высотой 3 м вокруг цели.
            GameObject[] walls =
            {
                Wall(Goal + new Vector3(2f, 1.5f, 0f), new Vector3(0.5f, 3f, 4.5f)),
                Wall(Goal + new Vector3(-2f, 1.5f, 0f), new Vector3(0.5f, 3f, 4.5f)),
                Wall(Goal + new Vector3(0f, 1.5f, 2f), new Vector3(4.5f, 3f, 0.5f)),
                Wall(Goal + new Vector3(0f, 1.5f, -2f), new Vector3(4.5f, 3f, 0.5f)),
            };
            try
            {
                NavMap.PathJob job = new NavMap(Center, 12f).RequestPath(null, From, Goal, 0.8f, 1.8f);

                Assert.True(job.Done);
                Assert.False(job.Ok);
                Assert.NotNull(job.Failure);
                Assert.Empty(job.Result);
            }
            finally
            {
                foreach (GameObject wall in walls)
                {
                    Object.DestroyImmediate(wall);
                }
            }
        }
    }
}
