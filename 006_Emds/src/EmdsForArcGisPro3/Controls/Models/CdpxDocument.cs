/*
 * Maps the XML of a CDP hierarchy file onto classes for XmlSerializer. The CDP root holds the
 * model summary, the levels and the blocks, and each block names its children and parents by id.
 * Several XmlElement names differ from their property names, so the attribute, not the property,
 * must match the file. Lists use XmlElement rather than XmlArray, so their items appear as
 * repeated elements directly inside the owning element, with no wrapper element. After loading,
 * CdpxParser fills the XmlIgnore link lists on HBlock.
 */
using System.Collections.Generic;
using System.Xml.Serialization;

namespace EmdsForArcGisPro3.Controls.Models
{
    [XmlRoot("CDP")]
    public class CdpxDocument
    {
        [XmlElement("StoreHModel")]
        public StoreHModel HierarchyModel { get; set; }

        [XmlElement("HLevels")]
        public HLevels Levels { get; set; }

        [XmlElement("HBlocks")]
        public HBlocks Blocks { get; set; }
    }

    public class StoreHModel
    {
        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("LevelCount")]
        public int LevelCount { get; set; }

        [XmlElement("HBlockCount")]
        public int BlockCount { get; set; }
    }

    public class HLevels
    {
        /// <summary>
        /// The stored count is read exactly as written and stands apart from the number of
        /// StoreHLevel elements actually read.
        /// </summary>
        [XmlElement("HLevelsCount")]
        public int Count { get; set; }

        [XmlElement("StoreHLevel")]
        public List<StoreHLevel> LevelList { get; set; }
    }

    public class StoreHLevel
    {
        [XmlElement("HLevelsCounter")]
        public int Counter { get; set; }

        [XmlElement("Name")]
        public string Name { get; set; }

        [XmlElement("BlockCount")]
        public int BlockCount { get; set; }

        [XmlElement("MinVerticalPos")]
        public int MinVerticalPos { get; set; }

        [XmlElement("MaxVerticalPos")]
        public int MaxVerticalPos { get; set; }

        [XmlElement("cdpRECT")]
        public CdpRect Rectangle { get; set; }
    }

    public class CdpRect
    {
        [XmlElement("left")]
        public int Left { get; set; }

        [XmlElement("top")]
        public int Top { get; set; }

        [XmlElement("right")]
        public int Right { get; set; }

        [XmlElement("bottom")]
        public int Bottom { get; set; }
    }

    public class HBlocks
    {
        [XmlElement("HBlockCount")]
        public int Count { get; set; }

        [XmlElement("HBlock")]
        public List<HBlock> BlockList { get; set; }
    }

    public class HBlock
    {
        [XmlElement("Name")]
        public string Name { get; set; }

        /// <summary>
        /// CdpxParser matches this value against Descendant.ChildHBIndex and Parent.ParentHBIndex
        /// to resolve links. A block whose HBlockID element is missing gets 0.
        /// </summary>
        [XmlElement("HBlockID")]
        public int BlockID { get; set; }

        [XmlElement("Note")]
        public string Note { get; set; }

        [XmlElement("Cell")]
        public Cell Cell { get; set; }

        /// <summary>
        /// ChildCount and ParentCount are taken from the file as written. The parser builds links
        /// from the Descendant and Parent lists instead of these counts.
        /// </summary>
        [XmlElement("ChildCount")]
        public int ChildCount { get; set; }

        [XmlElement("Descendants")]
        public Descendants Descendants { get; set; }

        [XmlElement("ParentCount")]
        public int ParentCount { get; set; }

        [XmlElement("Parents")]
        public Parents Parents { get; set; }

        // For rendering
        [XmlIgnore]
        public List<HBlock> ChildBlocks { get; set; } = new List<HBlock>();

        /// <summary>
        /// ChildBlocks and ParentBlocks are not part of the XML. They start empty, and CdpxParser
        /// refills them with the blocks whose BlockID matches the listed ids.
        /// </summary>
        [XmlIgnore]
        public List<HBlock> ParentBlocks { get; set; } = new List<HBlock>();

        /// <summary>
        /// RenderX and RenderY are layout values kept outside the XML, and the parser leaves them
        /// at 0.
        /// </summary>
        [XmlIgnore]
        public double RenderX { get; set; }

        [XmlIgnore]
        public double RenderY { get; set; }
    }

    public class Cell
    {
        [XmlElement("Level")]
        public int Level { get; set; }

        [XmlElement("VerticalPos")]
        public int VerticalPos { get; set; }
    }

    public class Descendants
    {
        [XmlElement("Descendant")]
        public List<Descendant> DescendantList { get; set; }
    }

    public class Descendant
    {
        [XmlElement("ChildCounter")]
        public int ChildCounter { get; set; }

        /// <summary>
        /// The parser reads this as the BlockID of the child block, not as a position in the block
        /// list.
        /// </summary>
        [XmlElement("ChildHBIndex")]
        public int ChildHBIndex { get; set; }

        [XmlElement("RawWeights")]
        public double RawWeights { get; set; }

        [XmlElement("PVector")]
        public double PVector { get; set; }
    }

    public class Parents
    {
        [XmlElement("Parent")]
        public List<Parent> ParentList { get; set; }
    }

    public class Parent
    {
        [XmlElement("ParentCounter")]
        public int ParentCounter { get; set; }

        [XmlElement("ParentHBIndex")]
        public int ParentHBIndex { get; set; }
    }
}
