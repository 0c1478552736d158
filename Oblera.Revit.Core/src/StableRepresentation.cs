using System.Collections.Generic;

namespace Oblera.Revit.Core
{
    internal static class StableRepresentation
    {
        private enum CreateDefaultGuidDetail
        {
            NullGeometry,
            NoStableRepresentation,
            FaceConversionHadException
        }
        
        /// <summary>
        /// Used to separate components of string representation.
        /// </summary>
        private const string Separator = "::";
        
        /// <summary>
        /// We need to generate string representations that are definitely unique when there is no actual representation.
        /// </summary>
        private static string CreateDefaultGuid(CreateDefaultGuidDetail detail)
        {
            // A new Guid on every call means two failures never produce equal identifiers, even
            // for the same element. The enum value is written by name.
            return string.Join(Separator, "DefaultGuid", detail, System.Guid.NewGuid());
        }
        
        /// <summary>
        /// Given the faces generates the string representation of the geometry of the faces in terms of the associated stable representation.
        /// We made a design choice to avoid generating large strings because of technical hitches in debugging with very
        /// large strings (editing, copying, etc...).
        /// We rather generate an integer which is a hash combination.
        /// </summary>
        internal static string GetFacesGeoStableRep(this List<Autodesk.Revit.DB.Face> faces, Autodesk.Revit.DB.Document document)
        {
            if (document == null)
            {
                return CreateDefaultGuid(CreateDefaultGuidDetail.NullGeometry);
            }
            
            try
            {
                var faceStableReps = new List<int>();
                foreach (var face in faces)
                {
                    try
                    {
                        var faceStableRepStr = face.Reference.ConvertToStableRepresentation(document);
                        // In .NET 8 string hash codes differ between processes, so these
                        // identifiers compare equal only within one run. Two different faces whose
                        // strings hash alike are not told apart.
                        faceStableReps.Add(faceStableRepStr.GetHashCode());
                    }
                    catch
                    {
                        // A single face whose reference cannot be converted discards the whole set
                        // and yields a fresh unique identifier.
                        return CreateDefaultGuid(CreateDefaultGuidDetail.FaceConversionHadException);
                    }
                }
                
                // No faces also yields a unique identifier rather than the hash of an empty list.
                if (faceStableReps.Count == 0)
                {
                    return CreateDefaultGuid(CreateDefaultGuidDetail.NoStableRepresentation);
                }
                
                // Sorting makes the combined hash independent of the order in which the faces are
                // listed.
                faceStableReps.Sort();
                var hash = Oblera.Math3d.Hash.Combine(faceStableReps);
                return string.Join(Separator, document.GetHashCode().ToString(), hash.ToString());
            }
            catch (System.Exception exception)
            {
                Oblera.Util.Logging.Serilog.Log.Warning(exception);
                return CreateDefaultGuid(CreateDefaultGuidDetail.NoStableRepresentation);
            }
        }
        
        /// <summary>
        /// Returns some geometry indicating string representation of the given element.
        /// The string representation is based a list of faces of the element and the associated stable representation.
        /// </summary>
        internal static string GetElementGeoStableRep(this Autodesk.Revit.DB.Element element, Autodesk.Revit.DB.View view)
        {
            var document = element?.Document;
            if (element == null || document == null || view == null)
            {
                return CreateDefaultGuid(CreateDefaultGuidDetail.NullGeometry);
            }
            
            try
            {
                if (!RevitUtil.TryGetElementFaces(element, view, out var faces))
                {
                    return CreateDefaultGuid(CreateDefaultGuidDetail.NullGeometry);
                }
                
                return faces.GetFacesGeoStableRep(document);
            }
            catch (System.Exception exception)
            {
                Oblera.Util.Logging.Serilog.Log.Warning(exception);
                return CreateDefaultGuid(CreateDefaultGuidDetail.NoStableRepresentation);
            }
        }
        
        /// <summary>
        /// Given a geometry string representation and a stack of node stable representation, generates the geometry string representation of the top most node instance.
        /// </summary>
        /// <param name="node"> The given nested node.</param>
        /// <param name="geoStableRep">The geometry stable representation.</param>
        /// <param name="nodeInstanceStableRepStack">The stack of node instance stable representation.</param>
        /// <returns>The geometry string representation of the top most node instance.</returns>
        internal static string CreateNodeInstanceStableRep(Autodesk.Revit.DB.InstanceNode node, string geoStableRep, System.Collections.Generic.Stack<string> nodeInstanceStableRepStack)
        {
            if (node == null)
            {
                // Unlike the other methods, a null node gives the same empty string every time
                // rather than a unique identifier.
                return string.Empty;
            }
            
            var symbolExtId = node.GetSymbolIdExt();
            // The stack is only peeked, never changed. Its top entry is used when present;
            // otherwise the geometry representation is used, with null taken as empty.
            var prefix = nodeInstanceStableRepStack.Count == 0 ? geoStableRep ?? string.Empty : nodeInstanceStableRepStack.Peek();
            
            return string.Join(Separator, symbolExtId, prefix);
        }        
    }
}
