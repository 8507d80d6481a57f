/*
 * Imports an OpenStreetMap XML file into the Rhino document as flat curves on three layers. The
 * command asks for a file, then for a latitude and longitude that it stores as the document's
 * earth anchor point, and uses the inverse of the anchor's model-to-earth transform to place every
 * node. Nodes are read into a dictionary keyed by id. Each way becomes a polyline through the
 * nodes it references, and ways tagged as buildings or airport terminals are also collected in
 * their own lists. The three lists are then added to layers that are created on first use with
 * fixed colours, plot weights and display orders.
 */
using Rhino;
using Rhino.Commands;
using Rhino.DocObjects;
using Rhino.Geometry;
using Rhino.Input;
using Rhino.UI;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Xml;

namespace Corgi
{
    /// <summary>
    /// Rhino command run under the name ImportOsmFile; the constructor records the instance in
    /// Instance.
    /// </summary>
    public class ImportOsmFileCommand : Command
    {
        public ImportOsmFileCommand()
        {
            Instance = this;
        }

        ///<summary>The only instance of the ImportOsmFileCommand command.</summary>
        public static ImportOsmFileCommand Instance { get; private set; }

        public override string EnglishName => "ImportOsmFile";

        /// <summary>
        /// Steps run in a fixed order: pick the file, set the anchor, parse the nodes, build the
        /// curves, then add them to layers. Returns Failure when no file is picked, or the prompt's
        /// own result when a number prompt does not succeed.
        /// </summary>
        protected override Result RunCommand(RhinoDoc doc, RunMode mode)
        {
            RhinoApp.WriteLine("select OSM file");
            OpenFileDialog fileDialog = new OpenFileDialog();
            bool fileIsPicked = fileDialog.ShowOpenDialog();
            XmlDocument osmXmlDocument = new XmlDocument();
            List<string> elevationList = new List<string>();


            List<Curve> roadsList = new List<Curve>();
            List<Curve> buildingsList = new List<Curve>();
            List<Curve> airportsList = new List<Curve>();

            string filepath;
            if (fileIsPicked)
            {
                filepath = fileDialog.FileName;
            }
            else
            {
                RhinoApp.Write("incorrect file path");
                return Result.Failure;
            }
            // get coords from user
            RhinoApp.Write("set EarthAnchorPoint ");
            // Fallback coordinates, offered as prompt defaults only when the document has no earth
            // location; otherwise the stored anchor values are offered.
            double lat = 32.78014;
            double lon = -96.800451;
            if (doc.EarthAnchorPoint.EarthLocationIsSet())
            {
                lat = doc.EarthAnchorPoint.EarthBasepointLatitude;
                lon = doc.EarthAnchorPoint.EarthBasepointLongitude;
            }
            // The optional-input flag lets the user press Enter to keep the current value; any
            // result other than Success ends the command before the document or its anchor is
            // changed.
            Result numberResult = RhinoGet.GetNumber("latitude", true, ref lat);
            if (numberResult != Result.Success) return numberResult;
            Result numberResult2 = RhinoGet.GetNumber("longitude", true, ref lon);
            if (numberResult2 != Result.Success) return numberResult2;

            // The anchor is copied, edited and assigned back, so the document holds the new
            // latitude and longitude before the transform below is taken from it.
            EarthAnchorPoint earthAnchorPoint = doc.EarthAnchorPoint;
            earthAnchorPoint.EarthBasepointLatitude = lat;
            earthAnchorPoint.EarthBasepointLongitude = lon;
            doc.EarthAnchorPoint = earthAnchorPoint;
            // import OSMs
            RhinoApp.WriteLine(" ");
            RhinoApp.WriteLine("loading OSM data");
            osmXmlDocument.Load(filepath);
            // The transform depends on the anchor just set and on the model unit system; its
            // inverse takes an earth point given as (longitude, latitude, 0) into model
            // coordinates.
            Transform modeltoEarth = doc.EarthAnchorPoint.GetModelToEarthTransform(doc.ModelUnitSystem);
            modeltoEarth.TryGetInverse(out Transform earthToModel);

            //get all nodes, put in dictionary
            XmlNodeList nodeNodes = osmXmlDocument.GetElementsByTagName("node");
            // Maps node id to a two-item list, [latitude, longitude]; a repeated id keeps the
            // values of the last node read.
            Dictionary<string, List<double>> nodeDict = new Dictionary<string, List<double>>();
            for (int i = 0; i < nodeNodes.Count; i++)
            {
                string key = nodeNodes[i].Attributes["id"].Value;
                List<double> latlon = new List<double>();
                // The invariant culture makes "32.5" parse the same under any user locale; a value
                // that fails to parse leaves 0.
                double.TryParse(nodeNodes[i].Attributes["lat"].Value,
                                    NumberStyles.Float,
                                    CultureInfo.InvariantCulture,
                                    out double valueLat);
                double.TryParse(nodeNodes[i].Attributes["lon"].Value,
                                    NumberStyles.Float,
                                    CultureInfo.InvariantCulture,
                                    out double valueLon);
                latlon.Add(valueLat);
                latlon.Add(valueLon);
                nodeDict[key] = latlon;
            }
            // get all ways
            XmlNodeList wayNodes = osmXmlDocument.GetElementsByTagName("way");

            //loop wayNodes
            for (int i = 0; i < wayNodes.Count; i++)
            {
                // Points for the current way, in the order of its nd children. A ref to a node
                // absent from the file is skipped, so a way cut off at the file's edge keeps only
                // the nodes that are present.
                List<Point3d> roadPoints = new List<Point3d>();

                foreach (XmlNode node in wayNodes[i].ChildNodes)
                {
                    if (node.Name == "nd")
                    {
                        string key = node.Attributes["ref"].Value;
                        if (nodeDict.ContainsKey(key))
                        {
                            List<double> nodeLatLon = nodeDict[key];
                            // X is longitude and Y is latitude, the order the earth-to-model
                            // transform expects.
                            Point3d tempPoint = new Point3d(nodeLatLon[1], nodeLatLon[0], 0);
                            Point3d rotatedPoint = earthToModel * tempPoint;

                            roadPoints.Add(rotatedPoint);
                        }
                    }
                }
                if (roadPoints.Count < 2) continue; // fewer than two of its nodes are in the file
                // Every way that passes the check above goes into the road list, including
                // buildings and terminals.
                Curve tempCrv = new PolylineCurve(roadPoints).ToNurbsCurve();
                roadsList.Add(tempCrv);

                // A fresh flag array is made for each way and only index i is ever set, so the j
                // loop below adds at most the current way. Example: a tag with k="building:levels"
                // contains "building" and flags the way.
                bool[] building = new bool[wayNodes.Count];

                foreach (XmlNode node in wayNodes[i].ChildNodes)
                {
                    if (node.Name == "tag")
                    {
                        if (node.Attributes["k"].Value.Contains("building")) building[i] = true;
                    }
                }
                for (int j = 0; j < wayNodes.Count; j++)
                {
                    if (building[j])
                    {
                        List<Point3d> buildingPoints = new List<Point3d>();

                        foreach (XmlNode node in wayNodes[j].ChildNodes)
                        {
                            if (node.Name == "nd")
                            {
                                string key = node.Attributes["ref"].Value;
                                if (nodeDict.ContainsKey(key))
                                {
                                    List<double> nodeLatLon = nodeDict[key];
                                    Point3d tempPoint = new Point3d(nodeLatLon[1], nodeLatLon[0], 0);
                                    Point3d rotatedPoint = earthToModel * tempPoint;

                                    buildingPoints.Add(rotatedPoint);
                                }
                            }
                        }
                        // These are the same points as roadPoints, so by the check above the curve
                        // has at least two points.
                        Curve buildingCrv = new PolylineCurve(buildingPoints).ToNurbsCurve();
                        buildingsList.Add(buildingCrv);
                    }
                }

                bool[] airport = new bool[wayNodes.Count];

                foreach (XmlNode node in wayNodes[i].ChildNodes)
                {
                    if (node.Name == "tag")
                    {
                        // Both tests are substring matches: k="aeroway" with v="terminal" flags
                        // the way, and so would any key or value that merely contains those words.
                        if (node.Attributes["k"].Value.Contains("aeroway") && node.Attributes["v"].Value.Contains("terminal")) airport[i] = true;
                    }
                }
                for (int j = 0; j < wayNodes.Count; j++)
                {
                    if (airport[j])
                    {
                        List<Point3d> airportPoints = new List<Point3d>();

                        foreach (XmlNode node in wayNodes[j].ChildNodes)
                        {
                            if (node.Name == "nd")
                            {
                                string key = node.Attributes["ref"].Value;
                                if (nodeDict.ContainsKey(key))
                                {
                                    List<double> nodeLatLon = nodeDict[key];
                                    Point3d tempPoint = new Point3d(nodeLatLon[1], nodeLatLon[0], 0);
                                    Point3d rotatedPoint = earthToModel * tempPoint;

                                    airportPoints.Add(rotatedPoint);
                                }
                            }
                        }
                        // Terminal curves are also already in the road list, so each terminal is
                        // drawn twice, once on each layer.
                        Curve airportCrv = new PolylineCurve(airportPoints).ToNurbsCurve();
                        airportsList.Add(airportCrv);
                    }
                }

            }

            // light gray
            string layerName1 = "5-light";

            // An existing layer with this name is reused as it is; only a newly added layer gets
            // the colour and plot weight set here.
            Layer layer1 = null;
            layer1 = doc.Layers.FindName(layerName1);
            if (layer1 == null)
            {
                int newLayerIndex = doc.Layers.Add(layerName1, Color.FromArgb(209, 209, 209));
                // Only a non-negative index from Add is looked up; the plot weight is set only
                // when that lookup finds the layer.
                if (newLayerIndex >= 0)
                {
                    layer1 = doc.Layers.FindIndex(newLayerIndex);
                    if (layer1 != null) layer1.PlotWeight = 0.13;
                }
            }
            // add road curves to the target layer
            ObjectAttributes objAttributes1 = new ObjectAttributes();
            objAttributes1.LayerIndex = layer1.Index;
            // Display order decides stacking: roads at -1 draw behind buildings at 1, which draw
            // behind terminals at 2.
            objAttributes1.DisplayOrder = -1;
            for (int i = 0; i < roadsList.Count; i++)
            {
                doc.Objects.AddCurve(roadsList[i], objAttributes1);
            }

            //create target layer
            string layerName2 = "1-heavy";

            Layer layer2 = null;
            layer2 = doc.Layers.FindName(layerName2);
            if (layer2 == null)//layer doesnt exist
            {
                int newLayerIndex = doc.Layers.Add(layerName2, Color.FromArgb(53, 53, 53));
                if (newLayerIndex >= 0)
                {
                    layer2 = doc.Layers.FindIndex(newLayerIndex);
                    if (layer2 != null) layer2.PlotWeight = 0.5;
                }
            }
            // add building curves to the target layer
            ObjectAttributes objAttributes2 = new ObjectAttributes();
            // All building curves share this one attribute set on "1-heavy", a darker layer than
            // the roads with plot weight 0.5.
            objAttributes2.LayerIndex = layer2.Index;
            objAttributes2.DisplayOrder = 1;
            for (int i = 0; i < buildingsList.Count; i++)
            {
                ObjectAttributes objAttributes = new ObjectAttributes();
                doc.Objects.AddCurve(buildingsList[i], objAttributes2);
            }

            // airports

            //create target layer
            string layerName3 = "0-x-heavy";

            Layer layer3 = null;
            layer3 = doc.Layers.FindName(layerName3);
            if (layer3 == null)//layer doesnt exist
            {
                int newLayerIndex = doc.Layers.Add(layerName3, Color.FromArgb(17, 17, 17));
                if (newLayerIndex >= 0)
                {
                    layer3 = doc.Layers.FindIndex(newLayerIndex);
                    if (layer3 != null) layer3.PlotWeight = 0.7;
                }
            }
            // add airport curves to the target layer
            ObjectAttributes objAttributes3 = new ObjectAttributes();
            // Terminal outlines go to "0-x-heavy", the darkest layer with the largest plot weight,
            // 0.7.
            objAttributes3.LayerIndex = layer3.Index;
            objAttributes3.DisplayOrder = 2;
            for (int i = 0; i < airportsList.Count; i++)
            {
                ObjectAttributes objAttributes = new ObjectAttributes();
                doc.Objects.AddCurve(airportsList[i], objAttributes3);
            }


            RhinoApp.WriteLine("OSM file imported");

            // Success is returned even when the file held no ways and nothing was added.
            return Result.Success;

        }// main
    }

}
