/*
 * Builds 2D affine transforms as an ordered list of translation, rotation, scaling and raw-matrix
 * operations, each of which produces its own matrix through GetMatrix. Transform2D keeps that list
 * with a cached product matrix and its inverse, recomputes both whenever an operation is added or
 * inserted, and maps points with the cached matrices. Operations act in list order: each new
 * operation's matrix is multiplied on the left of the running product, so the first operation in
 * the list is applied to a point first. EstimateRigidTransform2D fits such a chain from matched
 * point pairs and returns it as a Transform2D.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;
using MathNet.Numerics.LinearAlgebra;
using MathNet.Numerics.LinearAlgebra.Double;
using MathNet.Spatial;
using MathNet.Spatial.Euclidean;
using MathNet.Spatial.Units;

namespace BranoTro.Common
{
    /// <summary>
    /// Base operation: a subclass sets Type in its constructor and overrides only the getter that
    /// matches it, while every other getter keeps the neutral default here (zero offset, zero
    /// angle, unit scale). The setter is protected, so Type is fixed by the subclass.
    /// </summary>
    public class Transform2DOperation
    {
        public TransformationType Type { get; protected set; }

        public virtual Point2D GetTranslation()
        {
            return new Point2D(0, 0);
        }
        public virtual double GetRotation()
        {
            return 0;
        }
        public virtual Point2D GetScaling()
        {
            return new Point2D(1.0, 1.0);
        }

        public virtual double[,] GetXformMatrix()
        {
            return Identity2DAffine.Identity();
        }

        /// <summary>
        /// Starts from Identity2DAffine.Identity() and fills only the cells the current Type needs,
        /// reading just the getter for that Type. A Type with no branch here returns that starting
        /// matrix unchanged. Cells are addressed as a 3x3 homogeneous matrix with the offset in
        /// column 2.
        /// </summary>
        public double[,] GetMatrix()
        {
            double[,] matrix;

            matrix = Identity2DAffine.Identity();

            if (Type == TransformationType.Translation)
            {
                Point2D offset;

                offset = this.GetTranslation();
                matrix[0, 2] = offset.X;
                matrix[1, 2] = offset.Y;
            }
            else if (Type == TransformationType.Rotation)
            {
                double theta;

                theta = this.GetRotation();

                // Counterclockwise rotation by theta radians: with theta = pi/2, the point (1, 0)
                // maps to (0, 1).
                matrix[0, 0] = matrix[1, 1] = Math.Cos(theta);

                matrix[0, 1] = -Math.Sin(theta);
                matrix[1, 0] = Math.Sin(theta);
            }
            else if (Type == TransformationType.Scaling)
            {
                Point2D scale;

                scale = this.GetScaling();

                matrix[0, 0] = scale.X;
                matrix[1, 1] = scale.Y;
            }
            else if (Type == TransformationType.XformMatrix)
            {
                // The raw matrix replaces the starting one entirely, so the array from
                // GetXformMatrix is what gets multiplied.
                matrix = this.GetXformMatrix();
            }

            return matrix;
        }

        /// <summary>
        /// Returns null here. Each operation class shown overrides Copy to rebuild itself from its
        /// stored value, and Transform2D.Copy calls it on every operation in the list.
        /// </summary>
        public virtual Transform2DOperation Copy()
        {
            return null;
        }
    }

    public class Transform2DTranslation : Transform2DOperation
    {
        [JsonProperty("Translation")]
        private Point2D _translation;

        public Transform2DTranslation(Point2D translation)
        {
            this.Type = TransformationType.Translation;

            this._translation = translation.Copy();
        }

        public override Point2D GetTranslation()
        {
            return this._translation;
        }

        public override Transform2DOperation Copy()
        {
            Transform2DTranslation trans;

            trans = new Transform2DTranslation(this._translation);

            return trans;
        }
    }

    public class Transform2DRotation : Transform2DOperation
    {
        [JsonProperty("Rotation")]
        private double _rotation;

        public Transform2DRotation(double rotation)
        {
            this.Type = TransformationType.Rotation;

            this._rotation = rotation;
        }
        public override double GetRotation()
        {
            return this._rotation;
        }

        public override Transform2DOperation Copy()
        {
            Transform2DRotation rotat;

            rotat = new Transform2DRotation(this._rotation);

            return rotat;
        }
    }

    public class Transform2DScaling : Transform2DOperation
    {
        [JsonProperty("Scaling")]
        private Point2D _scaling;

        public Transform2DScaling(Point2D scaling)
        {
            this.Type = TransformationType.Scaling;

            this._scaling = scaling.Copy();
        }
        public override Point2D GetScaling()
        {
            return this._scaling;
        }

        public override Transform2DOperation Copy()
        {
            Transform2DScaling scale;

            scale = new Transform2DScaling(this._scaling);

            return scale;
        }
    }

    public class Transform2DXformMatrix : Transform2DOperation
    {
        [JsonProperty("Xform")]
        private double[,] _xform;

        public Transform2DXformMatrix(double[,] xformMatrix)
        {
            int i, j;

            this.Type = TransformationType.XformMatrix;

            // Only the top-left 3x3 block of the argument is read, element by element, so later
            // writes to the caller's array do not reach this operation.
            this._xform = new double[3, 3];

            for (i = 0; i < 3; i++)
            {
                for (j = 0; j < 3; j++)
                    this._xform[i, j] = xformMatrix[i, j];
            }
        }

        public override double[,] GetXformMatrix()
        {
            return this._xform;
        }

        public override Transform2DOperation Copy()
        {
            Transform2DXformMatrix xform;

            xform = new Transform2DXformMatrix(this._xform);

            return xform;
        }
    }

    public class Transform2D
    {
        /// <summary>
        /// _operations holds the chain in application order. _matrix and _inv_matrix are caches
        /// derived from it and are serialized alongside it.
        /// </summary>
        [JsonProperty("Operations")]
        private List<Transform2DOperation> _operations;
        [JsonProperty("Matrix")]
        private double[,] _matrix = Identity2DAffine.Identity();
        [JsonIgnore]
        public double[,] AffineTransform => this._matrix;

        [JsonProperty("InverseMatrix")]
        private double[,] _inv_matrix = Identity2DAffine.Identity();
        [JsonIgnore]
        public double[,] InverseAffineTransform => this._inv_matrix;
        /// <summary>
        /// The list is handed out as is: adding or removing through it leaves AffineTransform and
        /// InverseAffineTransform stale until AddOperation, InsertOperation or ClearOperations
        /// runs.
        /// </summary>
        [JsonIgnore]
        public List<Transform2DOperation> Operations => this._operations;

        public Transform2D()
        {
            this._operations = new List<Transform2DOperation>();

            _matrix = Identity2DAffine.Identity();
            _inv_matrix = Identity2DAffine.Identity();
        }

        public Transform2D Copy()
        {
            Transform2D trans;

            trans = new Transform2D();

            trans._operations = new List<Transform2DOperation>();

            // Each operation is cloned through its own Copy. Both matrices are then rebuilt from
            // the cloned list rather than copied from the cached arrays.
            foreach (Transform2DOperation oper in this._operations)
                trans._operations.Add(oper.Copy());

            trans._matrix = trans.GetTransformationMatrix();
            trans._inv_matrix = trans.GetInverseTransformationMatrix();

            return trans;
        }

        public void AddOperation(Transform2DOperation operation)
        {
            this._operations.Add(operation);

            // The product must be rebuilt before the inverse, because
            // GetInverseTransformationMatrix reads _matrix.
            this._matrix = this.GetTransformationMatrix();
            this._inv_matrix = this.GetInverseTransformationMatrix();
        }

        public void InsertOperation(int index, Transform2DOperation operation)
        {
            // Inserting at index 0 makes the new operation act before all the others, since list
            // order is application order.
            this._operations.Insert(index, operation);

            this._matrix = this.GetTransformationMatrix();
            this._inv_matrix = this.GetInverseTransformationMatrix();
        }

        public void ClearOperations()
        {
            this._operations.Clear();

            _matrix = Identity2DAffine.Identity();
            _inv_matrix = Identity2DAffine.Identity();
        }

        public Point2D TransformPoint(Point2D ptr)
        {
            Point2D ret;

            ret = new Point2D();

            // Only the top two rows are read, so the bottom row is taken as 0 0 1. With a single
            // translation of (2, 3), the point (1, 1) maps to (3, 4).
            ret.X = this._matrix[0, 0] * ptr.X + this._matrix[0, 1] * ptr.Y + this._matrix[0, 2];
            ret.Y = this._matrix[1, 0] * ptr.X + this._matrix[1, 1] * ptr.Y + this._matrix[1, 2];

            return ret;
        }

        public Point2D InverseTransformPoint(Point2D ptr)
        {
            Point2D ret;

            ret = new Point2D();

            ret.X = this._inv_matrix[0, 0] * ptr.X + this._inv_matrix[0, 1] * ptr.Y + this._inv_matrix[0, 2];
            ret.Y = this._inv_matrix[1, 0] * ptr.X + this._inv_matrix[1, 1] * ptr.Y + this._inv_matrix[1, 2];

            return ret;
        }

        public Point2D[] TransformPoints(Point2D[] ptrs)
        {
            Point2D[] ret;

            // An empty input gives null, not an empty array.
            if (ptrs == null || ptrs.Length == 0)
                return null;

            ret = new Point2D[ptrs.Length];

            for (int i = 0; i < ptrs.Length; i++)
                ret[i] = this.TransformPoint(ptrs[i]);

            return ret;
        }
        public Point2D[] InverseTransformPoints(Point2D[] ptrs)
        {
            Point2D[] ret;

            if (ptrs == null || ptrs.Length == 0)
                return null;

            ret = new Point2D[ptrs.Length];

            for (int i = 0; i < ptrs.Length; i++)
                ret[i] = this.InverseTransformPoint(ptrs[i]);

            return ret;
        }

        /// <summary>
        /// Fits a uniform-scale, rotation and translation chain that moves src[i] toward dest[i].
        /// It shifts the src centroid to the origin, rotates by the mean angle, scales by the mean
        /// length ratio and then shifts to the dest centroid. Null comes back for null arrays,
        /// unequal lengths or no points. Example: src (0,0),(2,0) and dest (0,0),(0,2) give
        /// centroids (1,0) and (0,1), angle pi/2 for both pairs and scale 1, so (2,0) goes to
        /// (1,0), then (0,1), then (0,2).
        /// </summary>
        public static Transform2D EstimateRigidTransform2D(Point2D[] src, Point2D[] dest)
        {
            Transform2D trans;
            Point2D src_offset, dest_offset;
            double rotation, scaling;
            int count;

            if (src == null || dest == null)
                return null;

            if (src.Length != dest.Length || src.Length == 0)
                return null;

            trans = new Transform2D();

            src_offset = new Point2D(0, 0);
            dest_offset = new Point2D(0, 0);
            for (int i = 0; i < src.Length; i++)
            {
                // Each coordinate is divided by the count before it is added, so the centroid
                // builds up as a running mean.
                src_offset.X += src[i].X / src.Length;
                src_offset.Y += src[i].Y / src.Length;

                dest_offset.X += dest[i].X / src.Length;
                dest_offset.Y += dest[i].Y / src.Length;
            }

            // This first step brings the src centroid to the origin, so the rotation and scaling
            // after it turn and stretch about that centroid.
            trans.AddOperation(new Transform2DTranslation(new Point2D(-src_offset.X, -src_offset.Y)));

            rotation = 0;
            scaling = 0;
            count = 0;
            for (int i = 0; i < src.Length; i++)
            {
                MathNet.Spatial.Euclidean.Vector2D src_vec, dest_vec;

                src_vec = new MathNet.Spatial.Euclidean.Vector2D(src[i].X - src_offset.X, src[i].Y - src_offset.Y);
                dest_vec = new MathNet.Spatial.Euclidean.Vector2D(dest[i].X - dest_offset.X, dest[i].Y - dest_offset.Y);
                // A point lying on the source centroid has no direction or length, so it is skipped.
                if (src_vec.Length == 0)
                    continue;
                // Signed counter-clockwise angle from src to dest, taken into -pi..pi; each
                // pair's angle is averaged with equal weight.
                var ang = src_vec.SignedAngleTo(dest_vec, false, false).Radians;
                if (ang > Math.PI)
                    ang -= 2 * Math.PI;

                rotation += ang;

                // Mean of per-point length ratios.
                scaling += dest_vec.Length / src_vec.Length;
                count++;
            }

            // When every src point sits on its centroid, as with a single point, no pair is
            // counted. Rotation then stays 0 and scaling falls back to 1, leaving a pure shift
            // from the src centroid to the dest centroid.
            if (count > 0)
            {
                rotation /= count;
                scaling /= count;
            }
            else
                scaling = 1.0;

            // Because the scaling is equal on both axes, its place relative to the rotation does
            // not change the result.
            trans.AddOperation(new Transform2DRotation(rotation));
            trans.AddOperation(new Transform2DScaling(new Point2D(scaling, scaling)));
            trans.AddOperation(new Transform2DTranslation(new Point2D(dest_offset.X, dest_offset.Y)));

            return trans;
        }

        /// <summary>
        /// Folds the operations in list order, multiplying each new matrix on the left of the
        /// running product. With Translation(1, 0) followed by Rotation(pi/2), the origin goes to
        /// (1, 0) and then to (0, 1).
        /// </summary>
        private double[,] GetTransformationMatrix()
        {
            double[,] ret;

            ret = Identity2DAffine.Identity();

            for (int i = 0; i < this._operations.Count; i++)
                ret = this.MultiplyMatrix(this._operations[i], ret);

            return ret;
        }
        /// <summary>
        /// Inverts the cached product with MathNet's dense matrix Inverse, so it must run after
        /// _matrix has been refreshed. The inverse exists only while no operation collapses the
        /// plane, as a zero scale would.
        /// </summary>
        private double[,] GetInverseTransformationMatrix()
        {
            Matrix<double> matrix, inv_matrix;

            matrix = Matrix<double>.Build.DenseOfArray(this._matrix);
            inv_matrix = matrix.Inverse();

            return inv_matrix.ToArray();
        }
        /// <summary>
        /// Returns the operation's matrix times the given matrix, using a plain triple loop over
        /// 3x3 arrays. Neither input is modified.
        /// </summary>
        private double[,] MultiplyMatrix(Transform2DOperation oper, double[,] matrix)
        {
            double[,] ret;
            double[,] matrix1;

            ret = new double[3, 3];

            matrix1 = oper.GetMatrix();

            for (int i = 0; i < 3; i++)
            {
                for (int j = 0; j < 3; j++)
                {
                    ret[i, j] = 0;
                    for (int k = 0; k < 3; k++)
                        ret[i, j] += matrix1[i, k] * matrix[k, j];
                }
            }

            return ret;
        }
    }
}
