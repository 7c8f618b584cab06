/*
 * Describes image-matching templates and loads them from ImageTemplates.json in the application's
 * template folder. GetTemplate rereads that file on every call, picks the first entry of the
 * requested type whose MatchingObjectIDs contains the object ID, and turns each TemplateImages
 * name into a full path in that folder. A template may store a single ReferencePosition or a list;
 * ReferencePositions expands a single position into one copy per matching ID and records that they
 * are all the same.
 */
using static BranoTro.Common.Utility;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using BranoTro.Common.OS;
using System.Linq;

namespace BranoTro.Common.DataModel
{
    public class ImageTemplate
    {
        private List<Point2D> _referencePositions = null;
        [JsonIgnore]
        private bool _sameReferencePosition = false;

        public ImageTemplateType Type;
        public List<string> MatchingObjectIDs;
        public Point2D PixelResolution;

        [JsonProperty]
        private Point2D ReferencePosition;
        public Size2D ImageSize;
        public List<string> TemplateImages;

        [JsonProperty]
        public List<Point2D> ReferencePositions { get
            {
                // Expansion happens only on the first read with no list; for example, two matching
                // IDs give two entries that refer to the same Point2D.
                if(_referencePositions == null && ReferencePosition != null)
                {
                    _referencePositions = new List<Point2D>();
                    foreach (string key in MatchingObjectIDs)
                        _referencePositions.Add(ReferencePosition);
                    _sameReferencePosition = true;
                }
                return _referencePositions;
            } private set
            {
                _referencePositions = value;
            } }

        [JsonIgnore]
        public bool SameReferencePosition => _referencePositions == null ? true : _sameReferencePosition;

        public static ImageTemplate GetTemplate(ImageTemplateType templateType, string objectID)
        {
            string filename = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ApplicationImageTemplates, "ImageTemplates.json");
            List<ImageTemplate> templates = Serialization.FromJsonFile<List<ImageTemplate>>(filename);
            // Find returns null when nothing matches, and the loop below then throws.
            ImageTemplate template = templates.Find((x) => x.MatchingObjectIDs.Contains(objectID) && x.Type == templateType);
            for (int i = 0; i < template.TemplateImages.Count; i++)
                template.TemplateImages[i] = BranoTroEnvironment.GetApplicationFilePath(BranoTroPath.ApplicationImageTemplates, template.TemplateImages[i]);
            return template;
        }
    }
}
