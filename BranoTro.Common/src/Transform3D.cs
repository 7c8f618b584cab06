/*
 * Builds 3D affine transforms as an ordered list of translation, per-axis rotation, scaling and
 * raw 4x4 matrix operations, in the same way as the 2D types and with the same TransformationType
 * values. Transform3D folds the list into a cached 4x4 product and its inverse on every add or
 * insert, maps points with them, and measures fit error per point as the largest coordinate
 * difference. EstimateRigidTransform3DBySourceReferencePlane fits a transform from matched point
 * sets in several steps. It aligns the planes of their first three points, turns about one
 * coordinate axis by an angle from CalculateRotation, and then matches centroids and scale.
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
    public class Identity3DAffine
    {
        /// <summary>
        /// Returns a new 4x4 identity array on each call, so callers may write into it.
        /// </summary>
        public static double[,] Identity()
        {
            double[,] ret;

            ret = new double[4, 4];

            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                    ret[i, j] = 0.0;
            }

            ret[0, 0] = ret[1, 1] = ret[2, 2] = ret[3, 3] = 1.0;

            return ret;
        }
    }

    /// <summary>
    /// Type decides which getter GetMatrix reads. Unlike the 2D base, its setter is public, so
    /// changing Type on a subclass makes GetMatrix use the base default for the new kind (for
    /// example unit scale) rather than the stored value.
    /// </summary>
    public class Transform3DOperation
    {
        public TransformationType Type { get; set; }

        public virtual Point3D GetTranslation()
        {
            return new Point3D(0, 0, 0);
        }
        public virtual double GetRotationX()
        {
            return 0;
        }
        public virtual double GetRotationY()
        {
            return 0;
        }
        public virtual double GetRotationZ()
        {
            return 0;
        }
        public virtual Point3D GetScaling()
        {
            return new Point3D(1.0, 1.0, 1.0);
        }

        public virtual double[,] GetXformMatrix()
        {
            return Identity3DAffine.Identity();
        }

        /// <summary>
        /// Fills only the cells for the current Type into a fresh 4x4 identity, with the offset in
        /// column 3.
        /// </summary>
        public double[,] GetMatrix()
        {
            double[,] matrix;

            matrix = Identity3DAffine.Identity();

            if (Type == TransformationType.Translation)
            {
                Point3D offset;

                offset = this.GetTranslation();
                matrix[0, 3] = offset.X;
                matrix[1, 3] = offset.Y;
                matrix[2, 3] = offset.Z;
            }
            else if (Type == TransformationType.RotationX)
            {
                double theta;

                theta = this.GetRotationX();

                // Right-handed turn about X: theta = pi/2 maps (0, 1, 0) to (0, 0, 1).
                matrix[1, 1] = matrix[2, 2] = Math.Cos(theta);

                matrix[1, 2] = -Math.Sin(theta);
                matrix[2, 1] = Math.Sin(theta);
            }
            else if (Type == TransformationType.RotationY)
            {
                double theta;

                theta = this.GetRotationY();

                // About Y the sine signs sit the other way round from X and Z, which keeps the
                // same right-handed sense: theta = pi/2 maps (0, 0, 1) to (1, 0, 0).
                matrix[0, 0] = matrix[2, 2] = Math.Cos(theta);

                matrix[0, 2] = Math.Sin(theta);
                matrix[2, 0] = -Math.Sin(theta);
            }
            else if (Type == TransformationType.RotationZ)
            {
                double theta;

                theta = this.GetRotationZ();

                // Right-handed turn about Z: theta = pi/2 maps (1, 0, 0) to (0, 1, 0).
                matrix[0, 0] = matrix[1, 1] = Math.Cos(theta);

                matrix[0, 1] = -Math.Sin(theta);
                matrix[1, 0] = Math.Sin(theta);
            }
            else if (Type == TransformationType.Scaling)
            {
                Point3D scale;

                scale = this.GetScaling();

                matrix[0, 0] = scale.X;
                matrix[1, 1] = scale.Y;
                matrix[2, 2] = scale.Z;
            }
            else if (Type == TransformationType.XformMatrix)
            {
                // The stored 4x4 replaces the identity as a whole, including its bottom row.
                matrix = this.GetXformMatrix();
            }

            return matrix;
        }

        public virtual Transform3DOperation Copy()
        {
            return null;
        }
    }

    public class Transform3DTranslation : Transform3DOperation
    {
        [JsonProperty("Translation")]
        private Point3D _translation;

        public Transform3DTranslation(Point3D translation)
        {
            this.Type = TransformationType.Translation;

            this._translation = translation.Copy();
        }

        public override Point3D GetTranslation()
        {
            return this._translation;
        }

        public override Transform3DOperation Copy()
        {
            Transform3DTranslation trans;

            trans = new Transform3DTranslation(this._translation);

            return trans;
        }
    }

    public class Transform3DRotationX : Transform3DOperation
    {
        [JsonProperty("RotationX")]
        private double _rotationX;

        public Transform3DRotationX(double rotation)
        {
            this.Type = TransformationType.RotationX;

            this._rotationX = rotation;
        }
        public override double GetRotationX()
        {
            return this._rotationX;
        }

        public override Transform3DOperation Copy()
        {
            Transform3DRotationX rotat;

            rotat = new Transform3DRotationX(this._rotationX);

            return rotat;
        }
    }

    public class Transform3DRotationY : Transform3DOperation
    {
        [JsonProperty("RotationY")]
        private double _rotationY;

        public Transform3DRotationY(double rotation)
        {
            this.Type = TransformationType.RotationY;

            this._rotationY = rotation;
        }
        public override double GetRotationY()
        {
            return this._rotationY;
        }

        public override Transform3DOperation Copy()
        {
            Transform3DRotationY rotat;

            rotat = new Transform3DRotationY(this._rotationY);

            return rotat;
        }
    }

    public class Transform3DRotationZ : Transform3DOperation
    {
        [JsonProperty("RotationZ")]
        private double _rotationZ;

        public Transform3DRotationZ(double rotation)
        {
            this.Type = TransformationType.RotationZ;

            this._rotationZ = rotation;
        }
        public override double GetRotationZ()
        {
            return this._rotationZ;
        }

        public override Transform3DOperation Copy()
        {
            Transform3DRotationZ rotat;

            rotat = new Transform3DRotationZ(this._rotationZ);

            return rotat;
        }
    }

    public class Transform3DScaling : Transform3DOperation
    {
        [JsonProperty("Scaling")]
        private Point3D _scaling;

        public Transform3DScaling(Point3D scaling)
        {
            this.Type = TransformationType.Scaling;

            this._scaling = scaling.Copy();
        }
        public override Point3D GetScaling()
        {
            return this._scaling;
        }

        public override Transform3DOperation Copy()
        {
            Transform3DScaling scale;

            scale = new Transform3DScaling(this._scaling);

            return scale;
        }
    }

    public class Transform3DXformMatrix : Transform3DOperation
    {
        [JsonProperty("Xform")]
        private double[,] _xform;

        public Transform3DXformMatrix(double[,] xformMatrix)
        {
            int i, j;

            this.Type = TransformationType.XformMatrix;

            // Only the top-left 4x4 block of the argument is read, element by element, into a new
            // array.
            this._xform = new double[4, 4];

            for (i = 0; i < 4; i++)
            {
                for (j = 0; j < 4; j++)
                    this._xform[i, j] = xformMatrix[i, j];
            }
        }

        public override double[,] GetXformMatrix()
        {
            return this._xform;
        }

        public override Transform3DOperation Copy()
        {
            Transform3DXformMatrix xform;

            xform = new Transform3DXformMatrix(this._xform);

            return xform;
        }
    }

    public class Transform3D
    {
        [JsonProperty("Operations")]
        private List<Transform3DOperation> _operations;
        /// <summary>
        /// Both caches are serialized with the operations. There is no public view of the list
        /// here, so the caches change only through the methods below.
        /// </summary>
        [JsonProperty("Matrix")]
        private double[,] _matrix = Identity3DAffine.Identity();
        [JsonIgnore]
        public double[,] AffineTransform => this._matrix;

        [JsonProperty("InverseMatrix")]
        private double[,] _inv_matrix = Identity3DAffine.Identity();
        [JsonIgnore]
        public double[,] InverseAffineTransform => this._inv_matrix;

        public Transform3D()
        {
            this._operations = new List<Transform3DOperation>();

            _matrix = Identity3DAffine.Identity();
            _inv_matrix = Identity3DAffine.Identity();
        }

        public Transform3D Copy()
        {
            Transform3D trans;

            trans = new Transform3D();

            trans._operations = new List<Transform3DOperation>();

            foreach (Transform3DOperation oper in this._operations)
                trans._operations.Add(oper.Copy());

            // Matrices are rebuilt from the cloned operations, product first because the inverse
            // reads _matrix.
            trans._matrix = trans.GetTransformationMatrix();
            trans._inv_matrix = trans.GetInverseTransformationMatrix();

            return trans;
        }

        public void AddOperation(Transform3DOperation operation)
        {
            this._operations.Add(operation);

            this._matrix = this.GetTransformationMatrix();
            this._inv_matrix = this.GetInverseTransformationMatrix();
        }

        public void InsertOperation(int index, Transform3DOperation operation)
        {
            this._operations.Insert(index, operation);

            this._matrix = this.GetTransformationMatrix();
            this._inv_matrix = this.GetInverseTransformationMatrix();
        }

        public void ClearOperations()
        {
            this._operations.Clear();

            _matrix = Identity3DAffine.Identity();
            _inv_matrix = Identity3DAffine.Identity();
        }

        public Point3D TransformPoint(Point3D ptr)
        {
            Point3D ret;

            ret = new Point3D();

            // Uses the 4x4 layout with the offset in column 3; the bottom row is not read.
            ret.X = this._matrix[0, 0] * ptr.X + this._matrix[0, 1] * ptr.Y + this._matrix[0, 2] * ptr.Z + this._matrix[0, 3];
            ret.Y = this._matrix[1, 0] * ptr.X + this._matrix[1, 1] * ptr.Y + this._matrix[1, 2] * ptr.Z + this._matrix[1, 3];
            ret.Z = this._matrix[2, 0] * ptr.X + this._matrix[2, 1] * ptr.Y + this._matrix[2, 2] * ptr.Z + this._matrix[2, 3];

            return ret;
        }
        public Point3D InverseTransformPoint(Point3D ptr)
        {
            Point3D ret;

            ret = new Point3D();

            ret.X = this._inv_matrix[0, 0] * ptr.X + this._inv_matrix[0, 1] * ptr.Y + this._inv_matrix[0, 2] * ptr.Z + this._inv_matrix[0, 3];
            ret.Y = this._inv_matrix[1, 0] * ptr.X + this._inv_matrix[1, 1] * ptr.Y + this._inv_matrix[1, 2] * ptr.Z + this._inv_matrix[1, 3];
            ret.Z = this._inv_matrix[2, 0] * ptr.X + this._inv_matrix[2, 1] * ptr.Y + this._inv_matrix[2, 2] * ptr.Z + this._inv_matrix[2, 3];

            return ret;
        }

        public Point3D[] TransformPoints(Point3D[] ptrs)
        {
            Point3D[] ret;

            if (ptrs == null || ptrs.Length == 0)
                return null;

            ret = new Point3D[ptrs.Length];

            for (int i = 0; i < ptrs.Length; i++)
                ret[i] = this.TransformPoint(ptrs[i]);

            return ret;
        }
        public Point3D[] InverseTransformPoints(Point3D[] ptrs)
        {
            Point3D[] ret;

            if (ptrs == null || ptrs.Length == 0)
                return null;

            ret = new Point3D[ptrs.Length];

            for (int i = 0; i < ptrs.Length; i++)
                ret[i] = this.InverseTransformPoint(ptrs[i]);

            return ret;
        }

        /// <summary>
        /// Returns the largest absolute coordinate difference between the transformed src and dest.
        /// Transformed (1, 2, 3) against dest (1.5, 2, 2) gives max(0.5, 0, 1) = 1.
        /// </summary>
        public double CalculateTransformError(Point3D src, Point3D dest)
        {
            Point3D trans_pointA;

            trans_pointA = this.TransformPoint(src);

            return Math.Max(Math.Max(Math.Abs(trans_pointA.X - dest.X), Math.Abs(trans_pointA.Y - dest.Y)), Math.Abs(trans_pointA.Z - dest.Z));
        }
        /// <summary>
        /// Worst per-pair error over matched arrays. Unequal lengths give NaN, and empty arrays
        /// give double.MinValue because the loop never runs.
        /// </summary>
        public double CalculateTransformMaxError(Point3D[] srcs, Point3D[] dests)
        {
            double err;

            if (srcs.Length != dests.Length)
                return double.NaN;

            err = double.MinValue;

            for (int i = 0; i < srcs.Length; i++)
                err = Math.Max(err, this.CalculateTransformError(srcs[i], dests[i]));

            return err;
        }
        /// <summary>
        /// Fits a transform that maps src points onto dest (the chain is built from dest to src
        /// and returned inverted). The plane of the first three src points
        /// must have a normal whose two components named below sum to about zero, or null is
        /// returned.
        /// </summary>
        public static Transform3D EstimateRigidTransform3DBySourceReferencePlane(Point3D[] src, Point3D[] dest)
        {
            Transform3D trans;
            bool counterclkwise_rz_z_axis, counterclkwise_rz_y_axis, counterclkwise_rz_x_axis;
            double equa_criteria;
            MathNet.Spatial.Euclidean.Vector3D vectorSrc01, vectorSrc02, cross_prod_source;
            UnitVector3D cross_prod_source_normalized;

            // At least three pairs are needed because the first three points of each set define
            // the plane normals.
            if (src == null || dest == null)
                return null;

            if (src.Length != dest.Length || src.Length < 3)
                return null;

            counterclkwise_rz_z_axis = false;
            counterclkwise_rz_y_axis = false;
            counterclkwise_rz_x_axis = false;
            equa_criteria = 1E-5;

            vectorSrc01 = new MathNet.Spatial.Euclidean.Vector3D(src[1].X - src[0].X, src[1].Y - src[0].Y, src[1].Z - src[0].Z);
            vectorSrc02 = new MathNet.Spatial.Euclidean.Vector3D(src[2].X - src[0].X, src[2].Y - src[0].Y, src[2].Z - src[0].Z);

            // Source plane normal from the first three src points; every later step is measured
            // against it.
            cross_prod_source = vectorSrc01.CrossProduct(vectorSrc02);
            cross_prod_source_normalized = cross_prod_source.Normalize();

            MathNet.Spatial.Euclidean.Vector3D vectorDest01, vectorDest02, cross_prod_dest;
            UnitVector3D cross_prod_dest_normalized;

            // The first test that passes picks the axis of the in-plane turn. A normal of (1, 0,
            // 0) passes the X test, and (0, 1, 0) fails X and passes Y. A normal of (0, 0, 1)
            // fails X and Y and passes Z. A normal such as (0.6, 0.8, 0) gives sums 0.8, 0.6 and
            // 1.4, passes none, and the method returns null.
            if (Math.Abs(cross_prod_source_normalized.Y + cross_prod_source_normalized.Z) < equa_criteria)
                counterclkwise_rz_x_axis = true;
            else if (Math.Abs(cross_prod_source_normalized.X + cross_prod_source_normalized.Z) < equa_criteria)
                counterclkwise_rz_y_axis = true;
            else if (Math.Abs(cross_prod_source_normalized.X + cross_prod_source_normalized.Y) < equa_criteria)
                counterclkwise_rz_z_axis = true;
            else
                return null;

            int pointNum = src.Length;
            trans = new Transform3D();

            vectorDest01 = new MathNet.Spatial.Euclidean.Vector3D(dest[1].X - dest[0].X, dest[1].Y - dest[0].Y, dest[1].Z - dest[0].Z);
            vectorDest02 = new MathNet.Spatial.Euclidean.Vector3D(dest[2].X - dest[0].X, dest[2].Y - dest[0].Y, dest[2].Z - dest[0].Z);

            cross_prod_dest = vectorDest01.CrossProduct(vectorDest02);

            // The dest normal is flipped into the same half-space as the source normal, so the
            // alignment below turns by at most a right angle instead of flipping the plane over.
            if ((cross_prod_dest.DotProduct(cross_prod_source_normalized) < 0))
                cross_prod_dest = cross_prod_dest.Negate();

            cross_prod_dest_normalized = cross_prod_dest.Normalize();

            // Rotation that carries the dest normal onto the source normal. Its 3x3 part is copied
            // into a 4x4 identity so it can sit in the chain as the first operation.
            CoordinateSystem rotationMat = CoordinateSystem.RotateTo(cross_prod_dest_normalized, cross_prod_source_normalized);

            double[,] rotationMatrix = Identity3DAffine.Identity();
            for (int i = 0; i < 3; ++i)
            {
                for (int j = 0; j < 3; ++j)
                {
                    rotationMatrix[i, j] = ((MathNet.Numerics.LinearAlgebra.Matrix<double>)rotationMat)[i, j];
                }
            }

            trans.AddOperation(new Transform3DXformMatrix(rotationMatrix));

            Point3D[] rotatedDest;

            // Dest points after the plane alignment; their centroid and centered vectors feed the
            // scale and angle estimates.
            rotatedDest = trans.TransformPoints(dest);

            Point3D offsetSrc, offsetDest;

            offsetSrc = new Point3D(0, 0, 0);
            offsetDest = new Point3D(0, 0, 0);

            for (int i = 0; i < pointNum; ++i)
            {
                offsetSrc.X += src[i].X / pointNum;
                offsetSrc.Y += src[i].Y / pointNum;
                offsetSrc.Z += src[i].Z / pointNum;

                offsetDest.X += rotatedDest[i].X / pointNum;
                offsetDest.Y += rotatedDest[i].Y / pointNum;
                offsetDest.Z += rotatedDest[i].Z / pointNum;
            }

            MathNet.Spatial.Euclidean.Vector3D[] centeredSource = new MathNet.Spatial.Euclidean.Vector3D[pointNum];
            MathNet.Spatial.Euclidean.Vector3D[] centeredDest = new MathNet.Spatial.Euclidean.Vector3D[pointNum];
            double uniformScale = 0;
            for (int i = 0; i < pointNum; ++i)
            {
                centeredSource[i] = new MathNet.Spatial.Euclidean.Vector3D(src[i].X - offsetSrc.X,
                                                                                    src[i].Y - offsetSrc.Y,
                                                                                    src[i].Z - offsetSrc.Z);
                centeredDest[i] = new MathNet.Spatial.Euclidean.Vector3D(rotatedDest[i].X - offsetDest.X,
                                                                                    rotatedDest[i].Y - offsetDest.Y,
                                                                                    rotatedDest[i].Z - offsetDest.Z);

                // Mean ratio of source to dest distances from their centroids, taken src over dest
                // because this chain maps dest toward src. Src distances 2 and 4 against dest
                // distances 1 and 2 give (2 + 2) / 2 = 2.
                uniformScale += centeredSource[i].Length / centeredDest[i].Length / pointNum;
            }

            // CalculateRotation is given dest then src, so its signed result is the step that
            // turns dest toward src about the source normal. The step below turns about the
            // positive axis, so the sign flips when the normal points the other way.
            double rotation = CalculateRotation(centeredDest, centeredSource, cross_prod_source_normalized);
            if ((counterclkwise_rz_x_axis && cross_prod_source_normalized.X < 0) || (counterclkwise_rz_y_axis && cross_prod_source_normalized.Y < 0) || (counterclkwise_rz_z_axis && cross_prod_source_normalized.Z < 0))
                rotation = -rotation;
            
            // The in-plane turn is applied about the axis chosen earlier, after the plane
            // alignment.
            if (counterclkwise_rz_x_axis)
                trans.AddOperation(new Transform3DRotationX(rotation));
            else if (counterclkwise_rz_y_axis)
                trans.AddOperation(new Transform3DRotationY(rotation));
            else if (counterclkwise_rz_z_axis)
                trans.AddOperation(new Transform3DRotationZ(rotation));
            else
                return null;
            
            // The centroid is recomputed because the in-plane turn moves the rotated dest centroid
            // unless it lies on the turning axis.
            rotatedDest = trans.TransformPoints(dest);
            offsetDest = new Point3D(0, 0, 0);
            for (int i = 0; i < pointNum; ++i)
            {
                offsetDest.X += rotatedDest[i].X / pointNum;
                offsetDest.Y += rotatedDest[i].Y / pointNum;
                offsetDest.Z += rotatedDest[i].Z / pointNum;
            }
            // The shift is chosen so the scaling after it lands the centroid exactly. A point p
            // becomes s(p - cD + cS/s) = s(p - cD) + cS, so the rotated dest centroid cD goes to
            // the src centroid cS. With s = 2, cD = (1, 0, 0) and cS = (4, 0, 0), the shift is (1,
            // 0, 0) and cD ends at (4, 0, 0).
            trans.AddOperation(new Transform3DTranslation(new Point3D(-offsetDest.X + offsetSrc.X / uniformScale,
                                                                        -offsetDest.Y + offsetSrc.Y / uniformScale,
                                                                        -offsetDest.Z + offsetSrc.Z / uniformScale)));
            trans.AddOperation(new Transform3DScaling(new Point3D(uniformScale, uniformScale, uniformScale)));
            // The result holds a single raw-matrix operation, so the separate alignment, turn,
            // shift and scale steps are not kept in it.
            Transform3D trans3D = new Transform3D();
            trans3D.AddOperation(new Transform3DXformMatrix(trans.InverseAffineTransform));
            return trans3D;

        }

        /// <summary>
        /// Folds the operations in list order, multiplying each new matrix on the left, so list
        /// order is application order.
        /// </summary>
        private double[,] GetTransformationMatrix()
        {
            double[,] ret;

            ret = Identity3DAffine.Identity();

            for (int i = 0; i < this._operations.Count; i++)
                ret = this.MultiplyMatrix(this._operations[i], ret);

            return ret;
        }
        /// <summary>
        /// Inverts the cached product with MathNet, so _matrix must already be current.
        /// </summary>
        private double[,] GetInverseTransformationMatrix()
        {
            Matrix<double> matrix, inv_matrix;

            matrix = Matrix<double>.Build.DenseOfArray(this._matrix);
            inv_matrix = matrix.Inverse();

            return inv_matrix.ToArray();
        }
        private double[,] MultiplyMatrix(Transform3DOperation oper, double[,] matrix)
        {
            double[,] ret;
            double[,] matrix1;

            ret = new double[4, 4];

            matrix1 = oper.GetMatrix();

            for (int i = 0; i < 4; i++)
            {
                for (int j = 0; j < 4; j++)
                {
                    ret[i, j] = 0;
                    for (int k = 0; k < 4; k++)
                        ret[i, j] += matrix1[i, k] * matrix[k, j];
                }
            }

            return ret;
        }

        /// <summary>
        /// Weighted mean of the signed angle, about axis_vector, that turns each srcs vector toward
        /// the matching dests vector. Pairs closer than angle_threshold are skipped. Each other
        /// pair is weighted by how closely its own turning axis (the normalized cross product)
        /// lines up with axis_vector, so pairs turning about that axis count fully. With no counted
        /// pair the result is 0.
        /// </summary>
        private static double CalculateRotation(MathNet.Spatial.Euclidean.Vector3D[] srcs, MathNet.Spatial.Euclidean.Vector3D[] dests, UnitVector3D axis_vector)
        {
            double angleA_sum;
            double angle_threshold = 1E-5;
            double axis_weights = 0;

            angleA_sum = 0;

            for (int i = 0; i < srcs.Length; ++i)
            {
                if (Math.Abs(dests[i].AngleTo(srcs[i]).Radians) >= angle_threshold)
                {
                    MathNet.Spatial.Euclidean.Vector3D pellVectorA_independent_axis, pellVectorB_independent_axis;
                    MathNet.Spatial.Euclidean.Vector3D src_dest_cross_product;
                    MathNet.Spatial.Euclidean.UnitVector3D src_dest_cross_product_normalized;
                    double individual_axis_cosin;

                    src_dest_cross_product = srcs[i].CrossProduct(dests[i]);
                    src_dest_cross_product_normalized = src_dest_cross_product.Normalize();

                    individual_axis_cosin = Math.Abs(src_dest_cross_product_normalized.DotProduct(axis_vector));
                    // The weight is an absolute value, so only a cross product exactly
                    // perpendicular to the axis is left out here.
                    if (individual_axis_cosin > 0)
                    {
                        MathNet.Spatial.Euclidean.Vector3D pellVectorA_individual, pellVectorB_individual;
                        Angle angle2;
                        double angle_individual;

                        // Each component is scaled by one minus the matching axis component. For
                        // axis (0, 0, 1) the factors are (1, 1, 0), which drops Z and leaves the
                        // part of the vector in the XY plane.
                        pellVectorA_independent_axis = new MathNet.Spatial.Euclidean.Vector3D(dests[i].X * (1 - axis_vector.X), dests[i].Y * (1 - axis_vector.Y), dests[i].Z * (1 - axis_vector.Z));
                        pellVectorB_independent_axis = new MathNet.Spatial.Euclidean.Vector3D(srcs[i].X * (1 - axis_vector.X), srcs[i].Y * (1 - axis_vector.Y), srcs[i].Z * (1 - axis_vector.Z));

                        pellVectorA_individual = pellVectorA_independent_axis;
                        pellVectorB_individual = pellVectorB_independent_axis;

                        // AngleTo gives an unsigned angle; the turning direction is taken
                        // from which side of the axis the cross product lies.
                        angle2 = pellVectorA_individual.AngleTo(pellVectorB_individual);

                        angle_individual = angle2.Radians;
                        if (src_dest_cross_product_normalized.DotProduct(axis_vector) < 0)
                            angle_individual = -angle_individual;
                        // With axis (0, 0, 1), srcs (1, 0, 0) and dests (0, 1, 0) have cross
                        // product (0, 0, 1), weight 1 and angle pi/2, adding +pi/2. Swapping them
                        // gives cross product (0, 0, -1) and adds -pi/2.
                        angleA_sum += angle_individual * individual_axis_cosin;
                        axis_weights += individual_axis_cosin;
                    }
                }
            }
            if (axis_weights > 0)
                angleA_sum /= axis_weights;
            else
                angleA_sum = 0;

            return angleA_sum;
        }
    }
}
