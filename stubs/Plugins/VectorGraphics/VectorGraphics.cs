// Stand-in for the Vector Graphics package (Unity.VectorGraphics): checks the SVG is well-formed and builds a blank image.
using System.IO;
using System.Xml;
using UnityEngine;
using UnityEngine.UIElements;

namespace Unity.VectorGraphics
{
    public partial class Scene { }

    public partial struct SceneInfo { public Scene Scene { get; internal set; } public Rect SceneViewport { get; internal set; } }

    public static partial class SVGParser
    {
        /// <summary>Throws on text that is not an SVG document, as the real importer does.</summary>
        public static SceneInfo ImportSVG(TextReader textReader, float dpi = 0f, float pixelsPerUnit = 1f, int windowWidth = 0, int windowHeight = 0, bool clipViewport = false)
        {
            var doc = new XmlDocument { XmlResolver = null };
            using (var xr = XmlReader.Create(textReader, new XmlReaderSettings { DtdProcessing = DtdProcessing.Ignore }))
                doc.Load(xr);
            if (doc.DocumentElement == null || doc.DocumentElement.LocalName != "svg") throw new XmlException("not an SVG document");
            return new SceneInfo { Scene = new Scene() };
        }
    }

    public static partial class VectorUtils
    {
        public static VectorImage BuildVectorImage(SceneInfo sceneInfo) => ScriptableObject.CreateInstance<VectorImage>();
    }
}
