/*
 * Three AutoCAD jigs drag entities interactively. Each one reads the active editor's UCS when it
 * is built, applies the inverse UCS to every sampled point, and applies the UCS again when it
 * writes that point to the entity. BlockReferenceJig and LineJig are EntityJigs, where Sampler
 * stores the input and Update writes it to the entity. AddSignJig is a DrawJig that changes the
 * sign inside Sampler and draws it itself. The two block jigs share one attribute step: when an id
 * map is supplied, each attribute reference is reset from its mapped definition using the block's
 * current transform.
 */
using System;
using System.Collections.Generic;
using Autodesk.AutoCAD.DatabaseServices;
using Autodesk.AutoCAD.EditorInput;
using Autodesk.AutoCAD.GraphicsInterface;
using Autodesk.AutoCAD.Geometry;

namespace CadDash
{
    /// <summary>
    /// Holds no state and serves only as a container for the nested jig classes.
    /// </summary>
    class CustomJig
    {
        public CustomJig()
        {

        }

        /// <summary>
        /// Drags one block reference in two phases. The caller sets State to Position or Rotation
        /// before each drag, and each Sampler call acquires only the input for the current phase.
        /// </summary>
        internal class BlockReferenceJig : EntityJig
        {
            public enum JigState
            {
                Position,
                Rotation
            };
            public string PointMessage { get; set; } = "\nSpecify block position";
            public string RotateMessage { get; set; } = "\nSpecify block rotation";

            /// <summary>
            /// Holds the acquired point after the inverse UCS is applied. Update applies the UCS
            /// again, so the entity receives the point as it was acquired.
            /// </summary>
            private Point3d _position;
            private double _rotation;
            public JigState State { get; set; }
            /// <summary>
            /// Captured once in the constructor, so later UCS changes do not reach this jig.
            /// </summary>
            private readonly Matrix3d _ucs;
            private readonly Transaction _tr;
            /// <summary>
            /// Maps each attribute reference id on the block to the id of the attribute definition
            /// it is reset from. When it is null, attributes are left untouched.
            /// </summary>
            private readonly Dictionary<ObjectId, ObjectId> _attributes;
            /// <summary>
            /// Added to the acquired angle in Update only. For example, an offset of π/2 with an
            /// acquired angle of 0 gives a rotation of π/2.
            /// </summary>
            public double AngleOffset { get; set; } = 0;

            public BlockReferenceJig(BlockReference blockReference, Transaction tr, Dictionary<ObjectId, ObjectId> atts = null) : base(blockReference)
            {
                _position = blockReference.Position;
                _rotation = blockReference.Rotation;
                _tr = tr;
                _attributes = atts;

                _ucs = Active.Editor.CurrentUserCoordinateSystem;
            }

            /// <summary>
            /// A cancelled prompt returns Cancel, which ends the drag. A value equal to the stored
            /// one returns NoChange, so Update and the redraw are skipped.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                switch (State)
                {
                    case JigState.Position:
                        {
                            var posOpts = new JigPromptPointOptions(PointMessage);
                            var posResult = prompts.AcquirePoint(posOpts);

                            if (posResult.Status != PromptStatus.OK)
                                return SamplerStatus.Cancel;

                            // The sampled point is converted here and stored in _position, and
                            // Update applies _ucs again.
                            var pos = posResult.Value.TransformBy(_ucs.Inverse());

                            if (pos.IsEqualTo(_position))
                                return SamplerStatus.NoChange;

                            _position = pos;
                            return SamplerStatus.OK;
                        }
                    case JigState.Rotation:
                        {
                            // Converts the stored position back with the UCS so the rubber band
                            // starts at the block's insertion point as shown on screen.
                            var jigOpts = new JigPromptAngleOptions(RotateMessage)
                            {
                                UseBasePoint = true,
                                BasePoint = _position.TransformBy(_ucs),
                                Cursor = CursorType.RubberBand
                            };

                            var rotationResult = prompts.AcquireAngle(jigOpts);

                            if (rotationResult.Status != PromptStatus.OK)
                                return SamplerStatus.Cancel;

                            // Compares angles against the global point tolerance, so rotation
                            // changes smaller than that tolerance are reported as NoChange.
                            if (Math.Abs(rotationResult.Value - _rotation) < Tolerance.Global.EqualPoint)
                                return SamplerStatus.NoChange;

                            _rotation = rotationResult.Value;
                            return SamplerStatus.OK;
                        }
                }

                // Reached only if State holds a value outside the two enum members.
                return SamplerStatus.NoChange;
            }

            /// <summary>
            /// Writes the stored position and rotation to the dragged entity and then refreshes its
            /// attributes, so they follow the new transform on every sample.
            /// </summary>
            protected override bool Update()
            {
                var bref = (BlockReference)Entity;
                bref.Position = _position.TransformBy(_ucs);
                bref.Rotation = _rotation + AngleOffset;

                //Attributes
                if (bref.AttributeCollection.Count > 0 && _attributes != null)
                {
                    // Every attribute reference must have a key in _attributes, or the dictionary
                    // lookup below throws KeyNotFoundException.
                    foreach (ObjectId attributeId in bref.AttributeCollection)
                    {
                        var attRef = _tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;

                        //OpenMode.ForRead because we are upgrading it in the following lines anyway
                        if (attRef != null)
                        {
                            // A later Update in the same transaction finds it open for write already.
                            if (!attRef.IsWriteEnabled) attRef.UpgradeOpen();

                            //get id of the other attribute
                            var sourceId = _attributes[attRef.ObjectId];

                            // SetAttributeFromBlock repositions the reference from its definition
                            // through the block's current transform, and AdjustAlignment then
                            // recomputes the text alignment against the block's database.
                            var attDef = (AttributeDefinition)_tr.GetObject(sourceId, OpenMode.ForRead);

                            attRef.SetAttributeFromBlock(attDef, bref.BlockTransform);
                            attRef.AdjustAlignment(bref.Database);
                        }
                    }
                }

                // Returning true tells the jig that the entity was updated and should be redrawn.
                return true;
            }
        }

        /// <summary>
        /// Drags a sign block while its post stays fixed, drawing both blocks and a connecting line
        /// on every frame.
        /// </summary>
        internal class AddSignJig : DrawJig
        {
            private readonly BlockReference _sign;
            private readonly BlockReference _signPost;
            private Point3d _position;
            private readonly Matrix3d _ucs;
            private readonly Transaction _tr;
            private readonly Dictionary<ObjectId, ObjectId> _attributes;

            public AddSignJig(BlockReference sign, BlockReference signPost, Transaction tr, Dictionary<ObjectId, ObjectId> atts = null)
            {
                _sign = sign;
                _signPost = signPost;
                _position = sign.Position;
                // Copies the post's rotation onto the sign, which changes the caller's
                // BlockReference before any dragging starts.
                _sign.Rotation = signPost.Rotation;
                _tr = tr;
                _attributes = atts;

                _ucs = Active.Editor.CurrentUserCoordinateSystem;
            }

            /// <summary>
            /// Unlike the EntityJigs, this Sampler both stores the point and moves the sign,
            /// because a DrawJig has no Update step.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                var jigOpts = new JigPromptPointOptions("\nSpecify sign position:");
                var jigRes = prompts.AcquirePoint(jigOpts);
                if (jigRes.Status != PromptStatus.OK)
                    return SamplerStatus.Cancel;

                //Transform to back to WCS
                var pos = jigRes.Value.TransformBy(_ucs.Inverse());
                if (pos.IsEqualTo(_position))
                    return SamplerStatus.NoChange;

                _position = pos;

                // Applies _ucs to the stored point, which undoes the inverse transform above
                // before the point is written to the sign.
                _sign.Position = _position.TransformBy(_ucs);

                //Attributes
                if (_sign.AttributeCollection.Count > 0 && _attributes != null)
                {
                    foreach (ObjectId attributeId in _sign.AttributeCollection)
                    {
                        var attRef = _tr.GetObject(attributeId, OpenMode.ForRead) as AttributeReference;

                        //OpenMode.ForRead because we are upgrading it in the following lines anyway
                        if (attRef != null)
                        {
                            // Each attribute is opened for write and then downgraded at the end of
                            // the iteration, so between samples it stays open only for read.
                            attRef.UpgradeOpen();

                            //get id of the other attribute
                            var sourceId = _attributes[attRef.ObjectId];

                            var attDef = (AttributeDefinition)_tr.GetObject(sourceId, OpenMode.ForRead);

                            attRef.SetAttributeFromBlock(attDef, _sign.BlockTransform);
                            attRef.AdjustAlignment(_sign.Database);
                            attRef.DowngradeOpen();
                        }
                    }
                }

                return SamplerStatus.OK;
            }

            /// <summary>
            /// The sign and post are database-resident objects drawn as they are. The line is a
            /// temporary object used only for display and is disposed right after it is drawn.
            /// </summary>
            protected override bool WorldDraw(WorldDraw draw)
            {
                draw.Geometry.Draw(_sign);
                draw.Geometry.Draw(_signPost);

                using (var line = new Line(_signPost.Position, _sign.Position))
                    draw.Geometry.Draw(line);

                return true;
            }
        }

        /// <summary>
        /// Drags the end point of a line whose start point stays fixed.
        /// </summary>
        internal class LineJig : EntityJig
        {
            private readonly Line _line;
            private Point3d _endPoint;
            private readonly Matrix3d _ucs;

            public LineJig(Line line) : base(line)
            {
                _line = line;
                _endPoint = line.EndPoint;
                _ucs = Active.Editor.CurrentUserCoordinateSystem;
            }

            /// <summary>
            /// Follows the same pattern as the block jig's position phase: convert with the inverse
            /// UCS, report NoChange for an equal point, otherwise store the point.
            /// </summary>
            protected override SamplerStatus Sampler(JigPrompts prompts)
            {
                // The base point gives a rubber band from the fixed start point to the cursor.
                JigPromptPointOptions jigOpts = new JigPromptPointOptions("\nSpecify end point: ")
                {
                    UseBasePoint = true,
                    BasePoint = _line.StartPoint,
                };

                PromptPointResult promptPointResult = prompts.AcquirePoint(jigOpts);

                Point3d point = promptPointResult.Value.TransformBy(_ucs.Inverse());
                if (promptPointResult.Status != PromptStatus.OK)
                {
                    return SamplerStatus.Cancel;
                }

                if (point.IsEqualTo(_endPoint))
                {
                    return SamplerStatus.NoChange;
                }

                _endPoint = point;
                return SamplerStatus.OK;
            }

            protected override bool Update()
            {
                // Applies the UCS to the stored point again before setting the line's end point.
                _line.EndPoint = _endPoint.TransformBy(_ucs);
                return true;
            }
        }
    }
}
