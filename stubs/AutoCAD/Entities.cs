// Stand-in for AutoCAD: the entities of the in-memory drawing. Explode gives copies of a
// definition's entities moved by the insert; attribute references are left out of them.
using System;
using System.Collections;
using System.Linq;

using Autodesk.AutoCAD.Colors;
using Autodesk.AutoCAD.Geometry;
using Autodesk.AutoCAD.Runtime;

using Exception = Autodesk.AutoCAD.Runtime.Exception;

namespace Autodesk.AutoCAD.DatabaseServices
{
    public enum AttachmentPoint
    {
        TopLeft = 1,
        MiddleLeft = 4,
        MiddleCenter = 5,
        MiddleRight = 6,
        BottomLeft = 7,
        BottomCenter = 8,
        BottomRight = 9,
        BaseLeft = 10,
        BaseCenter = 11,
        BaseRight = 12
    }

    public enum AnnotativeStates
    {
        False,
        True
    }

    public abstract class Entity : DBObject
    {
        public string Layer { get; set; }
        public ObjectId LinetypeId { get; set; }
        public Color Color { get; set; } = Color.FromColorIndex(ColorMethod.ByLayer, 256);

        public void SetPropertiesFrom(Entity entity)
        {
            Layer = entity.Layer;
            LinetypeId = entity.LinetypeId;
            Color = entity.Color;
        }

        internal bool IsOnLockedLayer
            => ((LayerTable)Database.LayerTableId.Object).Cast<ObjectId>()
                .Any(id => id.Object is LayerTableRecord layer && layer.IsLocked
                    && string.Equals(layer.Name, Layer, StringComparison.OrdinalIgnoreCase));

        internal override void SetDefaults()
        {
            Layer = Layer ?? "0";
            if (LinetypeId.IsNull)
                LinetypeId = ((LinetypeTable)Database.LinetypeTableId.Object)["ByLayer"];
        }

        /// <summary>
        /// Entity types without an override, such as Table and PointCloudEx, are not moved by this
        /// stub, whereas AutoCAD's public TransformBy moves every entity.
        /// </summary>
        internal virtual void TransformBy(Matrix3d transform) { }

        protected static double TransformAngle(double angle, Matrix3d transform)
        {
            var direction = new Vector3d(Math.Cos(angle), Math.Sin(angle), 0).TransformBy(transform);
            return Math.Atan2(direction.Y, direction.X);
        }
    }

    public class Table : Entity { }

    public class PointCloudEx : Entity
    {
        public ObjectId PointCloudDefId { get; set; }
    }

    public class AttributeCollection : IEnumerable
    {
        readonly BlockReference owner;
        readonly ObjectIdCollection ids = new ObjectIdCollection();

        internal AttributeCollection(BlockReference owner)
        {
            this.owner = owner;
        }

        public ObjectId AppendAttribute(AttributeReference attribute)
        {
            ids.Add(owner.Database.AddObject(attribute, owner.ObjectId));
            return attribute.ObjectId;
        }

        public IEnumerator GetEnumerator() => ids.Cast<ObjectId>().Where(id => !id.Object.IsErased).GetEnumerator();
    }

    public class BlockReference : Entity
    {
        public BlockReference(Point3d position, ObjectId blockTableRecord)
        {
            Position = position;
            BlockTableRecord = blockTableRecord;
            AttributeCollection = new AttributeCollection(this);
        }

        public ObjectId BlockTableRecord { get; set; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public AttributeCollection AttributeCollection { get; private set; }

        /// <summary>
        /// Only position and rotation are used here, so exploding ignores the insert's scale
        /// factors and normal, which AutoCAD's BlockTransform includes.
        /// </summary>
        public Matrix3d BlockTransform
            => Matrix3d.Displacement(Position - Point3d.Origin) * Matrix3d.Rotation(Rotation, Vector3d.ZAxis, Point3d.Origin);

        public void Explode(DBObjectCollection entitySet)
        {
            var definition = (BlockTableRecord)BlockTableRecord.Object;
            if (!definition.Explodable)
                throw new Exception(ErrorStatus.CannotExplodeEntity);
            foreach (ObjectId id in definition)
            {
                var copy = (Entity)id.Object.Clone();
                copy.TransformBy(BlockTransform);
                entitySet.Add(copy);
            }
        }

        internal override DBObject Clone()
        {
            var copy = (BlockReference)base.Clone();
            copy.AttributeCollection = new AttributeCollection(copy);
            return copy;
        }

        internal override void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            Rotation = TransformAngle(Rotation, transform);
        }
    }

    public class DBText : Entity
    {
        public double Height { get; set; } = 2.5;
        public AttachmentPoint Justify { get; set; } = AttachmentPoint.BaseLeft;
        public Point3d AlignmentPoint { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public double Oblique { get; set; }
        public Point3d Position { get; set; }
        public double Rotation { get; set; }
        public string TextString { get; set; }
        public ObjectId TextStyleId { get; set; }
        public double Thickness { get; set; }
        public AnnotativeStates Annotative { get; set; }

        internal override void SetDefaults()
        {
            base.SetDefaults();
            if (TextStyleId.IsNull)
                TextStyleId = ((TextStyleTable)Database.TextStyleTableId.Object)["Standard"];
        }

        internal override void TransformBy(Matrix3d transform)
        {
            Position = Position.TransformBy(transform);
            AlignmentPoint = AlignmentPoint.TransformBy(transform);
            Rotation = TransformAngle(Rotation, transform);
        }
    }

    public class AttributeReference : DBText
    {
        public string Tag { get; set; }
        public bool IsMTextAttribute => MTextAttribute != null;
        public MText MTextAttribute { get; set; }
    }

    public class AttributeDefinition : DBText
    {
        MText mtextDefinition;

        public string Tag { get; set; }
        public bool Constant { get; set; }
        public bool IsMTextAttributeDefinition => mtextDefinition != null;

        public MText MTextAttributeDefinition
        {
            get => (MText)mtextDefinition?.Clone();
            set => mtextDefinition = value;
        }

        internal override void TransformBy(Matrix3d transform)
        {
            base.TransformBy(transform);
            mtextDefinition = MTextAttributeDefinition;
            mtextDefinition?.TransformBy(transform);
        }
    }

    public class MText : Entity
    {
        public string Contents { get; set; } = "";
        /// <summary>
        /// Only paragraph breaks are turned into line breaks here, whereas AutoCAD's Text also
        /// strips the other formatting codes of Contents.
        /// </summary>
        public string Text => Contents.Replace("\\P", "\r\n");
        public Point3d Location { get; set; }
        public double Rotation { get; set; }
        public Vector3d Normal { get; set; } = Vector3d.ZAxis;
        public Vector3d Direction => new Vector3d(Math.Cos(Rotation), Math.Sin(Rotation), 0);
        public AttachmentPoint Attachment { get; set; } = AttachmentPoint.TopLeft;
        public double TextHeight { get; set; } = 2.5;
        public double LineSpaceDistance => TextHeight * 5.0 / 3.0;
        public double ActualHeight
            => TextHeight + (Text.Split(new[] { "\r\n" }, StringSplitOptions.None).Length - 1) * LineSpaceDistance;
        public ObjectId TextStyleId { get; set; }

        internal override void TransformBy(Matrix3d transform)
        {
            Location = Location.TransformBy(transform);
            Rotation = TransformAngle(Rotation, transform);
        }
    }
}
