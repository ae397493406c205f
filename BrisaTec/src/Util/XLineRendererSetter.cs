/*
 * Pushes a fixed vertex array into the XLineRenderer on the same object at Start, or whenever
 * Apply is called: it clears the renderer's vertices, adds Vertices and rebuilds.
 */
using UnityEngine;

namespace BrisaTec.Util
{
    [RequireComponent(typeof(XLineRenderer))]
    public class XLineRendererSetter : MonoBehaviour
    {
        #region Public Properties

        public Vector3[] Vertices;

        #endregion Public Properties

        // MonoBehaviour methods

        protected void Start()
        {
            Apply();
        }

        #region Public Methods

        public void Apply()
        {
            XLineRenderer lineRenderer = GetComponent<XLineRenderer>();
            if (XDebug.Verify(lineRenderer != null))
            {
                // A closed line needs at least two vertices, while an open line takes any non-null
                // array, even an empty one; if the check fails the renderer keeps its old
                // vertices.
                if (XDebug.Verify(Vertices != null && (Vertices.Length > 2 || (!lineRenderer.Closed || Vertices.Length == 2))))
                {
                    lineRenderer.ClearVertices();
                    lineRenderer.AddVertices(Vertices);
                    lineRenderer.Build();
                }
            }
        }

        #endregion Public Methods
    }
}
