#define TRY
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Autodesk.Revit.DB;
using Autodesk.Revit.DB.Plumbing;
using CalvoMex.Data;
using CalvoMex.Tools;
using CalvoMex.BLogic;
using static CalvoMex.Data.AlgoliaDataConnect;

namespace CalvoMex.BLogic
{
    public partial class RevitImport
    {
        #region smart connection

		public bool GetValveFittingConnection(Document doc, ref SmartConnection smartCon)
        {
			bool succ = false;

			if (smartCon.elem != null)
			{
				if (smartCon.elem.Category != null
					&& smartCon.elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeCurves))
				{
					//Pipe
					smartCon.ConnectionProductGroup = "pipe";
					smartCon.ConnectionMainType = "EV020374";
					smartCon.ConnectionSubType = "";
					smartCon.NominalDiameter = PipeGetNominalDiameter(doc, smartCon.elem as Pipe);
					smartCon.FamilyName = (smartCon.elem as Pipe).PipeType.Name;
					smartCon.FamilyTypeName = (smartCon.elem as Pipe).PipeSegment.Name;
					succ = true;
				}
				else
					if (smartCon.elem is FamilyInstance && smartCon.elem.Category != null
					&& (smartCon.elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting)
				|| smartCon.elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeAccessory)))
				{
					if (smartCon.elem.Category.Id == new ElementId(BuiltInCategory.OST_PipeFitting))
					{
						smartCon.ConnectionProductGroup = "fitting";
					}
					else
					{
						smartCon.ConnectionProductGroup = "valve";
					}
					smartCon.FamilyName = (smartCon.elem as FamilyInstance).Symbol.Family.Name;
					smartCon.FamilyTypeName = (smartCon.elem as FamilyInstance).Name;

					succ = GetValveFittingDiameter(ref smartCon);
					succ &= GetValveFittingConnectionDetails(ref smartCon);
				}
			}

			return succ;
        }

		public bool GetDirection(Element elem, XYZ connOrigin, out XYZ direction)
		{
			direction = new XYZ(1, 0, 0);
			XYZ pnt;
			bool isValve = false;
			if (elem is FamilyInstance)
			{
				pnt = (elem.Location as LocationPoint).Point;
			}
			else if (elem is Pipe)
			{
				LocationCurve lcPipe = elem.Location as LocationCurve;


				XYZ P1 = lcPipe.Curve.GetEndPoint(0);
				XYZ P2 = lcPipe.Curve.GetEndPoint(1);
				double len1 = (connOrigin - P1).GetLength();
				double len2 = (connOrigin - P2).GetLength();
				if (len1 > len2)
				{
					pnt = P1;
				}
				else
				{
					pnt = P2;
				}
			}
			else
			{
				return false;
			}

			XYZ vect = pnt - connOrigin;
			direction = vect.Normalize();
			if (isValve)
			{
				direction = -direction;
			}

			return true;
		}

		public void FamilyInstanceRotate(Document doc, FamilyInstance elem, XYZ center, XYZ direction)
		{
			//isVertical

		    var vertical = Math.Abs(direction.Z) == 1;
		    var normal = XYZ.BasisZ;
			var yBasis = XYZ.BasisY;
			var xBasis = XYZ.BasisX;

			//first rotation
			//valve or a fitting without a bend or an obstacle

			XYZ pt1 = center;

			double angle;
			angle = xBasis.AngleOnPlaneTo(direction, normal);

			Line axis1 = Line.CreateUnbound(pt1, elem.GetTransform().BasisZ);

			ElementTransformUtils.RotateElement(doc, elem.Id, axis1, angle);

			Line axis2 = Line.CreateUnbound(pt1, elem.GetTransform().BasisY);
			XYZ xAxisVector = new XYZ(100.0f * direction.X, 100.0f * direction.Y, 0);
			XYZ upVector = new XYZ(100.0f * direction.X, 100.0f * direction.Y, 100.0f * direction.Z);
			angle = 0;
			if (vertical)
			{
				angle = -Math.Sign(direction.Z) * 0.5 * Math.PI;
			}
			else
			{
				angle = -Math.Sign(direction.Z) * (upVector.AngleTo(xAxisVector));
			}

			ElementTransformUtils.RotateElement(doc, elem.Id, axis2, angle);
		}

		public bool InsertFamily(Document doc, FamilySymbol sym, SmartConnection connection1, SmartConnection connection2, bool invr, out FamilyInstance newfam, out Connector pipeConnectorLeft, out Connector pipeConnectorRight)
        {

			pipeConnectorLeft = null;
			pipeConnectorRight = null;
			newfam = null;
			using (Transaction tr = new Transaction(doc))
            {
				tr.Start("insert family");
                try
                {
					if (sym != null)
					{
						//preventing Revit error: Coupling act as transition fitting
						if ((connection1.connElem != null) && (connection2.connElem != null))
						{
							if (connection1.connElem.IsConnected && connection2.connElem.IsConnected)
							{
								connection1.connElem.DisconnectFrom(connection2.connElem);
							}
						}

						XYZ direction;

						var succ = GetDirection(connection1.elem, connection1.connElem.Origin, out direction);

						var xyzCenter = connection1.connElem.Origin;

						Level baseLevel;
						if (connection1.elem is MEPCurve)
						{
							baseLevel = (connection1.elem as MEPCurve).ReferenceLevel;
						}
						else
						{
							ElementId paraLevelId = (connection1.elem as FamilyInstance).LevelId;
							baseLevel = doc.GetElement(paraLevelId) as Level;
						}

						if (!sym.IsActive)
						{
							sym.Activate();
						}

						var pnt = new XYZ(0, 0, 0);
						newfam = doc.Create.NewFamilyInstance(pnt, sym, baseLevel, Autodesk.Revit.DB.Structure.StructuralType.NonStructural);
						doc.Regenerate();

						//InitialRotation
						Connector[] conArray = RevitHelperConnector.GetConnectorArray(newfam);

						var pt = new XYZ(-1000, 0, 0);
						if (conArray != null && conArray.Count() > 0)
						{
							pipeConnectorLeft = RevitHelperConnector.NearestConnector(conArray, pt);
							var lowerLeftId = pipeConnectorLeft.Id;

							pt = new XYZ(1000, 0, 0);
							pipeConnectorRight = RevitHelperConnector.NearestConnector(conArray, pt);
							var lowerRightId = pipeConnectorRight.Id;

							if (invr)
							{
								var temp = pipeConnectorLeft;
								pipeConnectorLeft = pipeConnectorRight;
								pipeConnectorRight = temp;
							}						

						}

						//Inherit size from connect[0] = Connection1 - MEPCurve

						Parameter pf = newfam.LookupParameter("DN1");
						if ((pf != null) && (!pf.IsReadOnly))
						{
							if (connection1.NominalDiameter != "")
							{
								double size = double.Parse(connection1.NominalDiameter,
												System.Globalization.CultureInfo.InvariantCulture.NumberFormat);

								double unitFact = RevitHelperUnits.FeettoMMFact;
								if (!GlobalClass.MyGlobals.rvt_Metric)
								{
									size = RevitHelperUnits.NominalMMtoInchDouble(connection1.NominalDiameter);
									unitFact = RevitHelperUnits.FeettoInchFact;
								}
								pf.Set(size / unitFact);
							}
							else
							{
								InheritDNFromConnector(newfam, pipeConnectorRight, connection1.elem, connection1.connElem);
							}
						}


						pf = newfam.LookupParameter("DN2");
						if ((pf != null) && (!pf.IsReadOnly))
						{
							if (connection2.NominalDiameter != "")
							{
								double size = double.Parse(connection2.NominalDiameter,
												System.Globalization.CultureInfo.InvariantCulture.NumberFormat);
								double unitFact = RevitHelperUnits.FeettoMMFact;
								if (!GlobalClass.MyGlobals.rvt_Metric)
								{
									size = RevitHelperUnits.NominalMMtoInchDouble(connection2.NominalDiameter);
									unitFact = RevitHelperUnits.FeettoInchFact;
								}
								pf.Set(size / unitFact);
							}
						}

						doc.Regenerate();

						//SecondRotation and Inserting
						conArray = RevitHelperConnector.GetConnectorArray(newfam);

						if (conArray != null && conArray.Count() > 0)
						{
							pt = new XYZ(-1000, 0, 0);
							pipeConnectorLeft = RevitHelperConnector.NearestConnector(conArray, pt);
							var lowerLeftId = pipeConnectorLeft.Id;

							pt = new XYZ(1000, 0, 0);
							pipeConnectorRight = RevitHelperConnector.NearestConnector(conArray, pt);
							var lowerRightId = pipeConnectorRight.Id;

							XYZ pt2 = new XYZ(0, 0, 0);

							if (invr)
							{
								var temp = pipeConnectorLeft;
								pipeConnectorLeft = pipeConnectorRight;
								pipeConnectorRight = temp;
								if (connection2.elem == null)
								{
									pt2 = new XYZ(Math.Cos(-pipeConnectorRight.Angle),
										Math.Sin(-pipeConnectorRight.Angle), 0).Normalize();
								}

								direction = -direction;
							}

							if ((connection1.elem is Pipe) && (connection2.elem is Pipe))
							{
								ElementTransformUtils.MoveElement(doc, newfam.Id, -pipeConnectorRight.Origin);
								FamilyInstanceRotate(doc, newfam, pnt, direction);

								ElementTransformUtils.MoveElement(doc, newfam.Id, connection1.connElem.Origin);
								pipeConnectorRight.ConnectTo(connection1.connElem);
								connection1.connElem.Origin = pipeConnectorRight.Origin;

								connection2.connElem.ConnectTo(pipeConnectorLeft);
								connection2.connElem.Origin = pipeConnectorLeft.Origin;

							}
							else if ((connection1.elem is FamilyInstance) && (connection2.elem is FamilyInstance))
							{
								ElementTransformUtils.MoveElement(doc, newfam.Id, -pipeConnectorRight.Origin);
								FamilyInstanceRotate(doc, newfam, pnt, direction);

								ElementTransformUtils.MoveElement(doc, newfam.Id, connection1.connElem.Origin);
								pipeConnectorRight.ConnectTo(connection1.connElem);

								connection2.connElem.ConnectTo(pipeConnectorLeft);
							}
							else if ((connection1.elem is FamilyInstance) && (connection2.elem is Pipe))
							{
								ElementTransformUtils.MoveElement(doc, newfam.Id, -pipeConnectorRight.Origin);
								FamilyInstanceRotate(doc, newfam, pnt, direction);

								ElementTransformUtils.MoveElement(doc, newfam.Id, connection1.connElem.Origin);
								pipeConnectorRight.ConnectTo(connection1.connElem);

								connection2.connElem.ConnectTo(pipeConnectorLeft);
								connection2.connElem.Origin = pipeConnectorLeft.Origin;
							}
							else if ((connection2.elem is FamilyInstance) && (connection1.elem is Pipe))
							{
								ElementTransformUtils.MoveElement(doc, newfam.Id, -pipeConnectorRight.Origin);
								FamilyInstanceRotate(doc, newfam, pnt, direction);

								ElementTransformUtils.MoveElement(doc, newfam.Id, connection2.connElem.Origin);
								pipeConnectorRight.ConnectTo(connection2.connElem);

								connection1.connElem.ConnectTo(pipeConnectorLeft);
								connection1.connElem.Origin = pipeConnectorLeft.Origin;
							}
							else if ((connection1.elem is FamilyInstance) && (connection2.elem == null))
							{
								ElementTransformUtils.MoveElement(doc, newfam.Id, -pipeConnectorLeft.Origin);
								FamilyInstanceRotate(doc, newfam, pnt, pt2);
								FamilyInstanceRotate(doc, newfam, pnt, -direction);

								ElementTransformUtils.MoveElement(doc, newfam.Id, connection1.connElem.Origin);
								pipeConnectorLeft.ConnectTo(connection1.connElem);
							}
							else if ((connection2.elem == null) && (connection1.elem is Pipe))
							{
								ElementTransformUtils.MoveElement(doc, newfam.Id, -pipeConnectorLeft.Origin);
								FamilyInstanceRotate(doc, newfam, pnt, -direction);

								ElementTransformUtils.MoveElement(doc, newfam.Id, connection1.connElem.Origin);
								pipeConnectorLeft.ConnectTo(connection1.connElem);
							}
						}
					}

#if TRY
                    Parameter parm;
					parm = newfam.LookupParameter("item_code");

					if (parm != null)
						if ("NA".Equals(parm.AsString()))
						{
						}
#endif
				tr.Commit();
                    return true;
                }
                catch(Exception)
                {
					tr.RollBack();
					return false;
				}
			}
        }

		public void InsertFam(CatalogusSettings settings, FamilySymbol sym)
		{
			bool workon = true;
			while (workon)
                    {

				Element elem3 = null;
				XYZ xyz3;
				elem3 = PreselectionorSelectForEditSingleAccFittPipe(out xyz3, null, true,
							GUIStrings.GetGUIString("smartc_selectelement"));

				if (elem3 != null)
				{
					//Determine the connection ports
					SmartConnection connection1;
					SmartConnection connection2;
					GetConnectedElements(GlobalClass.MyGlobals.rvt_Document, elem3, xyz3, -1, out connection1, out connection2);


					//Check if product group is a fitting and no pipe is selected. In this case, check the connection type of the template
					bool invr = false;

					if (settings.selectedProductGroup.Equals("fitting") && !(elem3 is Pipe))
					{


						AlgoliaClassItemGroup selAlgoliaItemGroup = AlgoliaDb.GetAlgoliaItemGroup(settings.selectedItemGroupObjectID);
						if (selAlgoliaItemGroup != null)
						{
							string mainExportTypeStr;
							AlgoliaDb.CanExportToRevit(selAlgoliaItemGroup, out mainExportTypeStr);
							
                                            string chosenTemplateNameFromList;
							int connectiontype;
							bool preferred;
							if (RALRETIAClassTemplate.GetTemplateNamelangNCon(mainExportTypeStr, out chosenTemplateNameFromList,
								out connectiontype, out preferred))
							{
								if (connectiontype == 2)
								{
									invr = true;
								}
							}
						}
					}


					FamilyInstance newfam;
					Connector pipeConnectorLeft;
					Connector pipeConnectorRight;
					InsertFamily(GlobalClass.MyGlobals.rvt_Document, sym, connection1, connection2, invr, out newfam, out pipeConnectorLeft, out pipeConnectorRight);
				}
				else
				{
					workon = false;
				}
			}
		}

		public bool DisconnectElements(Document doc, Connector connElem1, Connector connElem2)
		{
			bool retV = false;
			using (Transaction tr = new Transaction(doc))
			{
				tr.Start("create arm");
				try
				{
					//preventing Revit error: Coupling act as transition fitting
					if ((connElem1 != null) && (connElem2 != null))
					{
						if (connElem1.IsConnected && connElem2.IsConnected)
						{
							connElem1.DisconnectFrom(connElem2);
							retV = true;
						}
					}

					if (retV)
					{
						tr.Commit();
						return true;
					}
					else
					{
						tr.RollBack();
						return false;
					}

				}
				catch (Exception)
				{
					tr.RollBack();
					return false;
				}
			}
		}

		public bool GetFreeConnectorOfElementSet(XYZ usercoordinate, List<ElementId> elemList, out Connector connFound)
		{
			connFound = null;
			bool first = true;

			foreach (ElementId elemId in elemList)
			{
				Element elem = GlobalClass.MyGlobals.rvt_Document.GetElement(elemId);
				Connector candidate;
				if (GetNearestConnectorOfElement(elem, true, usercoordinate, out candidate))
				{
					if (first)
					{
						connFound = candidate;
						first = false;
					}
					else
					{
						if ((candidate.Origin - usercoordinate).GetLength() <
							(connFound.Origin - usercoordinate).GetLength())
						{
							connFound = candidate;
						}
					}
				}
			}

			return connFound != null;
		}

		public bool GetRotationAngle(Element elem, XYZ userCoordinate, out double angleXY, out double angleZ, out XYZ angleVect, out bool isVertical)
		{
			angleXY = 0.0;
			angleZ = 0.0;
			isVertical = false;

			Line lin = null;
			var normal = XYZ.BasisZ;
			var yBasis = XYZ.BasisY;
			var xBasis = XYZ.BasisX;

			if (elem is FamilyInstance)
			{
				LocationPoint lc = elem.Location as LocationPoint;
				try
				{
					lin = Line.CreateBound(lc.Point, userCoordinate);
				}
				catch
				{
					Transform transform = (elem as FamilyInstance).GetTransform();
					lin = Line.CreateUnbound(lc.Point, transform.BasisX);
				}


			}
			else
			{
				LocationCurve pipeCurve = ((elem as Pipe).Location as LocationCurve);
				lin = Line.CreateBound(pipeCurve.Curve.GetEndPoint(0), pipeCurve.Curve.GetEndPoint(1));

				if ((userCoordinate - pipeCurve.Curve.GetEndPoint(0)).GetLength() < (userCoordinate - pipeCurve.Curve.GetEndPoint(1)).GetLength())
				{
					lin = Line.CreateBound(pipeCurve.Curve.GetEndPoint(1), pipeCurve.Curve.GetEndPoint(0));
				}
			}

			angleVect = lin.Direction;
			angleXY = xBasis.AngleOnPlaneTo(angleVect, normal);

			isVertical = (Math.Abs(angleVect.Z) == 1);
			if (isVertical)
			{
				angleZ = 0.5 * Math.PI;
				if (angleVect.Z < 0)
				{
					angleZ = -angleZ;
				}
			}
			else
			{
				XYZ xAxisVector = new XYZ(100.0f * angleVect.X, 100.0f * angleVect.Y, 0);
				XYZ upVector = new XYZ(100.0f * angleVect.X, 100.0f * angleVect.Y, 100.0f * angleVect.Z);
				angleZ = upVector.AngleTo(xAxisVector);
				if (angleVect.Z < 0)
				{
					angleZ = -Math.Abs(angleZ);
				}
				else
				{
					angleZ = Math.Abs(angleZ);
				}

			}
			return true;
		}

		private bool GetConnectedConnector(Document doc, Connector con, out Connector con2, out Element elem2)
		{
			con2 = null;
			elem2 = null;
			if (con.IsConnected)
			{
				ConnectorSet cs2 = con.AllRefs;
				int i = 1;

				foreach (Connector p in cs2)
				{

					var id0 = p.Owner.Id;

					var e = doc.GetElement(p.Owner.Id);
					if (e != null && p.IsConnected && (id0 != con.Owner.Id))
					{
						elem2 = e;
						con2 = p;
						return true;
					}

					i += 1;
				}

			}

			return false;
		}

		public void InsertGroovedCoupling(Document doc, Element elem1, Element elem2, Connector connElem)
		{
			bool pipeToPipe = (elem1 is Pipe && elem2 is Pipe);

			Pipe pipe = null;
			if (elem1 is Pipe)
			{
				pipe = elem1 as Pipe;
			}
			else if (elem2 is Pipe)
			{
				pipe = elem2 as Pipe;
			}

			if (pipe != null)
			{
				LocationCurve loc = pipe.Location as LocationCurve;
				bool atEndZero = false;
				XYZ xyzPipeBegin = loc.Curve.GetEndPoint(0);
				XYZ xyzPipeEnd = loc.Curve.GetEndPoint(1);
				XYZ xyzCenter = connElem.Origin;
				atEndZero = xyzPipeBegin.DistanceTo(xyzCenter) < xyzPipeEnd.DistanceTo(xyzCenter);

				RevitHelperFittings.InsertGroovedCouplingAtPipe(doc, pipe, atEndZero, pipeToPipe);
			}
		}
#endregion
    }
}
