/*
 * Loads a CDP hierarchy file in two passes. First, XmlSerializer turns the XML into a
 * CdpxDocument. Then each block's listed child and parent ids are resolved into object links on
 * that same document, so callers can walk ChildBlocks and ParentBlocks without looking up ids.
 */
using System.IO;
using System.Xml.Serialization;
using EmdsForArcGisPro3.Controls.Models;

namespace EmdsForArcGisPro3.Controls.Services
{
    public class CdpxParser
    {
        /// <summary>
        /// Parses a .cdpx file and returns a deserialized CdpxDocument
        /// </summary>
        public CdpxDocument ParseFile(string filePath)
        {
            // A missing path raises FileNotFoundException with the path in the message. Other read
            // and XML errors come from the reader and the serializer.
            if (!File.Exists(filePath))
                throw new FileNotFoundException($"CDPX file not found: {filePath}");

            var serializer = new XmlSerializer(typeof(CdpxDocument));

            using (var reader = new StreamReader(filePath))
            {
                var document = (CdpxDocument)serializer.Deserialize(reader);
                // Build cross-references
                BuildBlockRelationships(document);
                return document;
            }
        }

        /// <summary>
        /// Establishes parent-child relationships between blocks
        /// </summary>
        private void BuildBlockRelationships(CdpxDocument document)
        {
            if (document?.Blocks?.BlockList == null)
                return;

            var blockList = document.Blocks.BlockList;

            foreach (var block in blockList)
            {
                // Clearing the lists first means a repeated call on the same document rebuilds the
                // links instead of appending duplicates.
                block.ChildBlocks.Clear();
                block.ParentBlocks.Clear();

                // Build child relationships from descendants
                if (block.Descendants?.DescendantList != null)
                {
                    foreach (var descendant in block.Descendants.DescendantList)
                    {
                        // The search is linear by BlockID: the first matching block wins, and an
                        // id with no match is skipped. For example, a Descendant with ChildHBIndex
                        // 3 adds the block whose BlockID is 3.
                        var childBlock = blockList.FirstOrDefault(
                            b => b.BlockID == descendant.ChildHBIndex);
                        if (childBlock != null)
                        {
                            block.ChildBlocks.Add(childBlock);
                        }
                    }
                }

                // Build parent relationships from parents
                if (block.Parents?.ParentList != null)
                {
                    // Parents come from each block's own Parent entries, not from reversing the
                    // child links, so the two directions agree only when the file lists both.
                    foreach (var parent in block.Parents.ParentList)
                    {
                        var parentBlock = blockList.FirstOrDefault(
                            b => b.BlockID == parent.ParentHBIndex);
                        if (parentBlock != null)
                        {
                            block.ParentBlocks.Add(parentBlock);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Convenience method to load from file path
        /// </summary>
        public static CdpxDocument LoadFromFile(string filePath)
        {
            var parser = new CdpxParser();
            return parser.ParseFile(filePath);
        }
    }
}
