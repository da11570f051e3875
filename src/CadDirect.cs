/*
 * Opens a CAD drawing through the Teigha libraries, reads its layer table, and copies the
 * model-space entities it recognizes into public lists of Cad* objects that keep only X and Y.
 * ReadFile is the entry point. It initializes the library, fills LayerList, and then hands each
 * model-space entity to every ParseEntity* method in turn. Each parser tests the entity's type
 * with a cast and returns without effect when it does not match. Points, lines, polylines, hatches
 * and solids also carry their extension dictionary and XData, which the Dump* helpers serialize as
 * small XML fragments; block references carry their attribute texts the same way. The lists and
 * counters live on the instance and are never cleared, so a second ReadFile call appends to what
 * the first collected.
 */
using System;
using System.Collections.Generic;
using System.IO;
using LANNOLOR.Services.GIS;

namespace LANNOLOR.Services.Provider.ThinkGeoExtension
{
	/// <summary>
	/// Holds everything extracted from one or more drawings. Read the public lists after ReadFile
	/// returns true.
	/// </summary>
	public class CadDirect
	{
		/// <summary>
		/// One entry per layer table record, holding the record's handle as a UInt64 and the layer
		/// name.
		/// </summary>
		public List<CadLayer> LayerList = new List<CadLayer>();
		public List<CadText> TextList = new List<CadText>();
		public List<CadPoint> PointList = new List<CadPoint>();
		/// <summary>
		/// Insertion points of block references are kept apart from PointList, which holds only
		/// point entities.
		/// </summary>
		public List<CadPoint> BlockReferencePointList = new List<CadPoint>();
		public List<CadLine> LineList = new List<CadLine>();
		/// <summary>
		/// Polylines reuse CadLine, with one XList/YList entry per vertex.
		/// </summary>
		public List<CadLine> PolyLineList = new List<CadLine>();
		/// <summary>
		/// Shared by hatch and solid entities, which differ only in EntityType ("Hatch" or
		/// "Solid").
		/// </summary>
		public List<CadPolygon> PolygonList = new List<CadPolygon>();

		/// <summary>
		/// Running totals used only to number log messages. They are pre-incremented, so the first
		/// item of each kind is numbered 1, and they keep counting across ReadFile calls.
		/// </summary>
		private int textcount;
		private int blockrefcount;
		private int linecount;
		private int polylinecount;
		private int pointcount;
		private int polygoncount;

		public CadDirect()
		{
		}

		private void Log(string s)
		{	 
		}

		/// <summary>
		/// Returns false when the file does not exist or when any step throws; otherwise true once
		/// every model-space entity has been passed through the parsers.
		/// </summary>
		public bool ReadFile(string filename)
		{
			try
			{
				if (!File.Exists(filename))
				{
					return false;
				}

				// Library initialization runs on every call and must come before the host reads
				// the file or any object is opened.
				Teigha.Core.OdRxSystemServices mySystemServices = new Teigha.Core.ExSystemServices();
				Teigha.TD.TD_Db.odInitialize(mySystemServices);

				Teigha.TD.ExHostAppServices myHost = new Teigha.TD.ExHostAppServices();
				myHost.disableOutput(true);
				Teigha.TD.OdDbDatabase db = myHost.readFile(filename);
				db.startTransaction();
				Log(filename);
				Log("version:" + db.version().ToStandardString());

				// The named objects dictionary is walked only to visit each entry; nothing from it
				// is stored.
				Teigha.TD.OdDbDictionary nodDictionary = db.getNamedObjectsDictionaryId().openObject() as Teigha.TD.OdDbDictionary;
				if (nodDictionary != null) 
				{
					Teigha.TD.OdDbDictionaryIterator iter = nodDictionary.newIterator();
					while (!iter.done()) 
					{
						Log("Dictionary: " + iter.name());

						iter.getObject();

						iter.next();
					}
				}

				db.xrefBlockId().openObject();

				Teigha.TD.OdDbLayerTable layerTable = db.getLayerTableId().openObject() as Teigha.TD.OdDbLayerTable;
				Teigha.TD.OdDbSymbolTableIterator layerTableIterator = layerTable.newIterator();
				layerTableIterator.start();
				while (!layerTableIterator.done())
				{
					// Each record is opened through its object id. The layer handle kept here is
					// the same kind of value that entities later report through layer() by name.
					Teigha.TD.OdDbLayerTableRecord layerTableRecord = layerTableIterator.getRecordId().openObject() as Teigha.TD.OdDbLayerTableRecord;
					CadLayer layer = new CadLayer();
					layer.Handle = layerTableRecord.objectId().getHandle().ToUInt64();
					layer.Name = layerTableRecord.getName();
					this.LayerList.Add(layer);
					this.Log("Layer " + this.LayerList.Count.ToString() + ":" + layerTableRecord.getName());
					layerTableIterator.step();
				}
				DumpFieldDictionary(layerTable.getFieldDictionary());
				
				Teigha.TD.OdDbBlockTable blockTable = db.getBlockTableId().openObject() as Teigha.TD.OdDbBlockTable;
				Teigha.TD.OdDbSymbolTableIterator blockTableIter = blockTable.newIterator();
				blockTableIter.start();

				// Every block table record is walked, but only the entities of model space are
				// collected. Block definitions and paper space layouts hold theirs in their own
				// coordinates.
				while (!blockTableIter.done())
				{
					Teigha.TD.OdDbBlockTableRecord blockTableRecord = blockTableIter.getRecordId().openObject() as Teigha.TD.OdDbBlockTableRecord;
					// Matched by name, ignoring case, so "*MODEL_SPACE" also counts as model
					// space.
					bool isModelSpace = string.Equals(blockTableRecord.getName(), "*Model_Space", StringComparison.OrdinalIgnoreCase);
					Teigha.TD.OdDbObjectId odDbObjectId = blockTableRecord.objectId();
					this.Log("Block name:" + blockTableRecord.getName() + " Id: " + odDbObjectId.getHandle().ToString());
					DumpFieldDictionary(blockTableRecord.getFieldDictionary());
					Teigha.TD.OdDbObjectIterator blockTableRecordIterator = blockTableRecord.newIterator();
					blockTableRecordIterator.start();
					// For any other block record the loop body never runs, so its entities are
					// skipped while the outer loop still logs the record.
					while (isModelSpace && !blockTableRecordIterator.done())
					{
						if (blockTableRecord.hasAttributeDefinitions())
						{
							Teigha.TD.OdDbAttributeDefinition
								attributeDefinition = blockTableRecordIterator.entity() as Teigha.TD.OdDbAttributeDefinition;
							if (attributeDefinition != null)
							{
								this.Log("AttributeDefinition: " + attributeDefinition.textString() + " " + attributeDefinition.tag());
							}
						}

						Teigha.TD.OdDbEntity entity = blockTableRecordIterator.entity();

						// The runtime type name is compared as a string only to log unfamiliar
						// types. Unlisted types still reach the parsers, which ignore whatever
						// they do not handle.
						string type = entity.ToStandardString();
						bool isSupport = type == "Teigha.TD.OdDbLine"
							  || type == "Teigha.TD.OdDbText"
							  || type == "Teigha.TD.OdDbMText"
							  || type == "Teigha.TD.OdDbAttributeDefinition"
							  || type == "Teigha.TD.OdDbCircle"
							  || type == "Teigha.TD.OdDbSolid"
							  || type == "Teigha.TD.OdDbPolyline"
							  || type == "Teigha.TD.OdDb2dPolyline"
							  || type == "Teigha.TD.OdDbHatch" //Hatch 边界
							  || type == "Teigha.TD.OdDbPoint"
							  || type == "Teigha.TD.OdDbArc"
							  || type == "Teigha.TD.OdDbViewport"
							  || type == "Teigha.TD.OdDbWipeout"
							  || type == "Teigha.TD.OdDbEllipse"
							  || type == "Teigha.TD.OdDbBlockReference";
						if (!isSupport) 
						{
							this.Log("Unknown type:" + type);
						}

						// Every parser is called for every entity. The order only decides the
						// order of log lines, because each parser writes to its own list.
						ParseEntityText(entity);
						ParseEntityPoint(entity);
						ParseEntityLine(entity);
						ParseEntityPolyline(entity);
						ParseEntityHatchPolygon(entity);
						ParseEntitySolidPolygon(entity);
						ParseEntityBlockReference(entity);
						blockTableRecordIterator.step();
					}
					blockTableIter.step();
				}

				// Reached only on success. If an exception is thrown, the catch returns false
				// without this call.
				db.endTransaction();
				return true;
			}
			catch (Exception ex)
			{
				this.Log(ex.Message);
				return false;
			}
		}

		/// <summary>
		/// Keeps the text's position and string. Z is dropped, and no extension dictionary or XData
		/// is read for text.
		/// </summary>
		public void ParseEntityText(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbText teighaText = entity as Teigha.TD.OdDbText;
			if (teighaText != null)
			{
				Teigha.Core.OdGePoint3d point = teighaText.position();
				this.Log("Text " + (++this.textcount).ToString() + ":" + teighaText.textString() + "|" + point.ToString());

				CadText obj = new CadText();
				obj.Handle = entity.objectId().getHandle().ToUInt64();
				obj.Layer = entity.layer();
				obj.EntityType = "Text";
				obj.X = point.x;
				obj.Y = point.y;
				obj.Text = teighaText.textString();
				this.TextList.Add(obj);

			}
		}

		/// <summary>
		/// Copies the point's X and Y, then attaches the serialized extension dictionary and XData,
		/// each an empty string when absent.
		/// </summary>
		public void ParseEntityPoint(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbPoint teighaPoint = entity as Teigha.TD.OdDbPoint;
			if (teighaPoint != null)
			{
				Teigha.Core.OdGePoint3d point = teighaPoint.position();
				this.Log("Point " + (++this.pointcount).ToString() + ":" + point.ToString());

				CadPoint obj = new CadPoint();
				obj.Handle = entity.objectId().getHandle().ToUInt64();
				obj.Layer = entity.layer();
				obj.EntityType = "Point";
				obj.X = point.x;
				obj.Y = point.y;

				obj.ExtensionDictionary = this.DumpEntityExtensionDictionary(entity);
				this.Log(obj.ExtensionDictionary);
				obj.XData = this.DumpEntityXData(entity);
				this.Log(obj.XData);
				this.PointList.Add(obj);

			}
		}

		/// <summary>
		/// Stores the two endpoints as two-element lists. A line from (1,2) to (4,6) gives XList
		/// [1,4] and YList [2,6].
		/// </summary>
		public void ParseEntityLine(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbLine teighaLine = entity as Teigha.TD.OdDbLine;
			if (teighaLine != null)
			{
				Teigha.Core.OdGePoint3d teighaStartPoint = teighaLine.startPoint();
				Teigha.Core.OdGePoint3d teighaEndPoint = teighaLine.endPoint();
				this.Log("Line " + (++this.linecount).ToString() + ": color(" + teighaLine.color().ToString() + ") lineWeight(" + teighaLine.lineWeight() + ") linetype(" + teighaLine.linetype() + ")" + teighaStartPoint.ToString() + " - " + teighaEndPoint.ToString());
				CadLine cadLine = new CadLine();
				cadLine.Handle = entity.objectId().getHandle().ToUInt64();
				cadLine.Layer = entity.layer();
				cadLine.EntityType = "Line";
				cadLine.XList.Add(teighaStartPoint.x);
				cadLine.XList.Add(teighaEndPoint.x);
				cadLine.YList.Add(teighaStartPoint.y);
				cadLine.YList.Add(teighaEndPoint.y);

				cadLine.ExtensionDictionary = this.DumpEntityExtensionDictionary(entity);
				this.Log(cadLine.ExtensionDictionary);
				cadLine.XData = this.DumpEntityXData(entity);
				this.Log(cadLine.XData);
				this.LineList.Add(cadLine);
			}
		}

		/// <summary>
		/// Copies every vertex in index order. A polyline with zero vertices is still added, with
		/// empty lists.
		/// </summary>
		public void ParseEntityPolyline(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbPolyline teighaPolyline = entity as Teigha.TD.OdDbPolyline;
			if (teighaPolyline != null)
			{
				this.Log("PolyLine " + (++this.polylinecount).ToString() + ": numVerts=" + teighaPolyline.numVerts());
				CadLine cadLine = new CadLine();
				cadLine.Handle = entity.objectId().getHandle().ToUInt64();
				cadLine.Layer = entity.layer();
				cadLine.EntityType = "Polyline";
				for (uint i = 0; i < teighaPolyline.numVerts(); i++)
				{
					Teigha.Core.OdGePoint3d teighaPoint = new Teigha.Core.OdGePoint3d();
					// getPointAt fills the supplied point object in place. Only its X and Y are
					// kept; bulge values are not read.
					teighaPolyline.getPointAt(i, teighaPoint);
					cadLine.XList.Add(teighaPoint.x);
					cadLine.YList.Add(teighaPoint.y);
				}

				cadLine.ExtensionDictionary = this.DumpEntityExtensionDictionary(entity);
				cadLine.XData = this.DumpEntityXData(entity);
				this.PolyLineList.Add(cadLine);
			}
		}

		/// <summary>
		/// Turns a hatch into a polygon ring taken from its boundary.
		/// </summary>
		public void ParseEntityHatchPolygon(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbHatch teighaHatch = entity as Teigha.TD.OdDbHatch;
			if (teighaHatch != null)
			{
				// The counter advances for every hatch, including those skipped below for having
				// no loops.
				this.Log("Hatch Polygon " + (++this.polygoncount).ToString() + ": lineCount=" + teighaHatch.numHatchLines().ToString());
				// Hatches with no boundary loop are skipped completely and add nothing to
				// PolygonList. Solid and pattern fills are read alike.
				if (teighaHatch.numLoops() > 0)
				{
					CadPolygon cadPolygon = new CadPolygon();
					cadPolygon.Handle = entity.objectId().getHandle().ToUInt64();
					cadPolygon.Layer = entity.layer();
					cadPolygon.EntityType = "Hatch";
					// The first boundary loop gives the ring, one vertex in turn. For example, a
					// square loop gives 4 entries in XList and 4 in YList.
					Teigha.Core.OdGePoint2dArray vertices = new Teigha.Core.OdGePoint2dArray();
					Teigha.Core.OdGeDoubleArray bulges = new Teigha.Core.OdGeDoubleArray();
					// Fills both arrays for loop 0, but only the vertex positions are copied, so
					// curved boundary edges are reduced to their vertices.
					teighaHatch.getLoopAt(0, vertices, bulges);
					for (int i = 0; i < vertices.Count; i++)
					{
						cadPolygon.XList.Add(vertices[i].x);
						cadPolygon.YList.Add(vertices[i].y);
					}

					cadPolygon.ExtensionDictionary = this.DumpEntityExtensionDictionary(entity);
					cadPolygon.XData = this.DumpEntityXData(entity);
					this.PolygonList.Add(cadPolygon);
				}
			}
		}

		/// <summary>
		/// Builds a polygon from the solid's stretch points, in the order the library returns them.
		/// </summary>
		public void ParseEntitySolidPolygon(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbSolid teighaSolid = entity as Teigha.TD.OdDbSolid;
			if (teighaSolid != null)
			{
				this.Log("Solid Polygon " + (++this.polygoncount).ToString());
				Teigha.Core.OdGePoint3dArray stretchList = new Teigha.Core.OdGePoint3dArray();
				Teigha.Core.OdResult status = teighaSolid.getStretchPoints(stretchList);
				// A solid is added only when the call did not report eInvalidInput and yielded at
				// least one point.
				if (status != Teigha.Core.OdResult.eInvalidInput && stretchList.Count > 0)
				{
					CadPolygon cadPolygon = new CadPolygon();
					cadPolygon.Handle = entity.objectId().getHandle().ToUInt64();
					cadPolygon.Layer = entity.layer();
					cadPolygon.EntityType = "Solid";
					for (int j = 0; j < stretchList.Count; j++)
					{
						Teigha.Core.OdGePoint3d point = stretchList[j];
						cadPolygon.XList.Add(point.x);
						cadPolygon.YList.Add(point.y);
					}

					cadPolygon.ExtensionDictionary = this.DumpEntityExtensionDictionary(entity);
					cadPolygon.XData = this.DumpEntityXData(entity);
					this.PolygonList.Add(cadPolygon);
				}
			}
		}


		/// <summary>
		/// Opens the object behind the id only when the id is non-null and valid. The opened object
		/// is not kept.
		/// </summary>
		public void DumpFieldDictionary(Teigha.TD.OdDbObjectId fieldDictionary)
		{
			if (fieldDictionary != null && fieldDictionary.isValid())
			{
				fieldDictionary.openObject();
			}
		}

		/// <summary>
		/// For attribute definitions, opens the extension dictionary through DumpFieldDictionary
		/// and reads the column count of the multiline text form. Neither result is stored.
		/// </summary>
		public void DumpEntityAttributeDefinition(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbAttributeDefinition attributeEntity = entity as Teigha.TD.OdDbAttributeDefinition;
			if (attributeEntity != null)
			{
				Teigha.TD.OdDbObjectId extensionDictionary = attributeEntity.extensionDictionary();
				if (extensionDictionary != null)
				{
					DumpFieldDictionary(extensionDictionary);
				}

				Teigha.TD.OdDbMText mtext = attributeEntity.getMTextAttributeDefinition();
				if (mtext != null)
				{
					mtext.getColumnCount();
				}
			}
		}

		public void DumpEntityFieldDictionary(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbObject fieldDictionary = entity.getFieldDictionary(Teigha.TD.OpenMode.kForRead);
			if (fieldDictionary != null)
			{
				fieldDictionary.ToString();
			}
		}

		/// <summary>
		/// Serializes one Xrecord from the entity's extension dictionary. A record named "a&amp;b"
		/// holding "x" and an empty value gives &lt;ExtensionDictionary
		/// RecordName='a&amp;amp;b'&gt;&lt;R&gt;x&lt;/R&gt;&lt;/ExtensionDictionary&gt;. The result
		/// is an empty string when there is no dictionary, when the entry is not an Xrecord, or
		/// when no value is non-empty.
		/// </summary>
		public string DumpEntityExtensionDictionary(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbObjectId extensionDictionaryId = entity.extensionDictionary();
			Teigha.TD.OdDbDictionary extensionDictionary = extensionDictionaryId.openObject() as Teigha.TD.OdDbDictionary;
			if (extensionDictionary != null)
			{
				Teigha.TD.OdDbDictionaryIterator iter = extensionDictionary.newIterator();
				// The iterator is never advanced, so only the entry it starts on is examined,
				// first as a table and then as an Xrecord.
				Teigha.TD.OdDbTable temptable = iter.getObject() as Teigha.TD.OdDbTable;
				if (temptable != null)
				{
					this.Log("Found table.");
				}
				Teigha.TD.OdDbXrecord rec = iter.getObject() as Teigha.TD.OdDbXrecord;
				if (rec != null)
				{
					this.Log("Entity Type " + entity.GetType().ToStandardString() + " contains extensionDictionary Xrecord:" + iter.name() + " rbChain=" + rec.rbChain()?.getString());
					var hasValue = false;
					// Escape turns &, <, >, quotes and apostrophes into entities, so the name
					// cannot break out of the single-quoted attribute.
					string recordname = "<ExtensionDictionary RecordName='" + System.Security.SecurityElement.Escape(iter.name()) + "'>";
					if (string.IsNullOrEmpty(iter.name()))
					{
						recordname = "<ExtensionDictionary RecordName=''>";
					}

					Teigha.TD.OdDbXrecordIterator xrecordIter = rec.newIterator();
					if (xrecordIter != null)
					{
						xrecordIter.start();
						while (!xrecordIter.done())
						{
							Teigha.TD.OdResBuf rBuff = xrecordIter.getCurResbuf();
							string buf = rBuff.getString();
							if (!string.IsNullOrEmpty(buf))
							{
								// Values are XML-escaped, so the fragment stays well formed.
								recordname += "<R>" + System.Security.SecurityElement.Escape(buf) + "</R>";
								hasValue = true;
							}
							xrecordIter.next();
						}
					}

					recordname += "</ExtensionDictionary>";
					// The closing tag is appended before this check, but the fragment is returned
					// only when at least one <R> element was written.
					if (hasValue)
					{
						return recordname;
					}
				}
			}
			return string.Empty;
		}

		/// <summary>
		/// Walks a result-buffer chain and writes one &lt;B&gt; element per node. Nodes with DXF
		/// XData codes 1000–1002 (strings), 1040 (real), 1070 (16-bit int) or 1071 (32-bit int) get
		/// their value; any other code gives an empty &lt;B&gt;&lt;/B&gt;. Example: an application
		/// name "APP" followed by a 1070 value of 5 gives
		/// &lt;BufferList&gt;&lt;B&gt;APP&lt;/B&gt;&lt;B&gt;5&lt;/B&gt;&lt;/BufferList&gt;. A null
		/// chain returns an empty string.
		/// </summary>
		public string DumpOdRefBuf(Teigha.TD.OdResBuf buf)
		{
			if (buf != null)
			{
				var refBufString = "<BufferList>";
				while (buf != null)
				{
					int type = buf.restype();
					this.Log("Buf restype() = " + type.ToString());

					string refBufNodeString = "<B>";
					// Only string values are escaped, because numeric ToString output contains no
					// XML metacharacters.
					if (type == 1000 || type == 1001 || type == 1002)
					{
						//Append to end of buffer: 
						refBufNodeString = refBufNodeString + System.Security.SecurityElement.Escape(buf.getString().ToString());
					}
					if (type == 1040)
					{
						//Append to end of buffer: 
						refBufNodeString = refBufNodeString + buf.getDouble().ToString();
					}
					if (type == 1070)
					{
						//Append to end of buffer: 
						refBufNodeString = refBufNodeString + buf.getInt16().ToString();
					}
					if (type == 1071)
					{
						//Append to end of buffer: 
						refBufNodeString = refBufNodeString + buf.getInt32().ToString();
					}
					refBufNodeString = refBufNodeString + "</B>";
					refBufString += refBufNodeString;

					// Moves to the next node; the chain ends when next() returns null.
					buf = buf.next();
				}
				refBufString += "</BufferList>";

				return refBufString;
			}
			return string.Empty;
		}

		/// <summary>
		/// Wraps the buffer list in &lt;XData&gt;, giving
		/// &lt;XData&gt;&lt;BufferList&gt;…&lt;/BufferList&gt;&lt;/XData&gt;, or an empty string
		/// when the entity has no XData.
		/// </summary>
		public string DumpEntityXData(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdResBuf buf = entity.xData();
			if (buf != null)
			{
				string xDataString = "<XData>";
				this.Log("Entity Type " + entity.GetType().ToStandardString() + " contains XData:");
				string bufString = this.DumpOdRefBuf(buf);
				xDataString += bufString;
				xDataString += "</XData>";
				return xDataString;
			}
			return string.Empty;
		}

		/// <summary>
		/// Walks the block reference's attributes and logs each text value with the entity handle.
		/// Nothing is stored.
		/// </summary>
		public void DumpEntityBlockReferenceAttribute(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbBlockReference bref = entity as Teigha.TD.OdDbBlockReference;
			if (bref != null)
			{
				Teigha.TD.OdDbObjectIterator attribIter = bref.attributeIterator();
				if (attribIter != null)
				{
					attribIter.start();
					while (!attribIter.done())
					{
						Teigha.TD.OdDbAttribute attrib = attribIter.entity() as Teigha.TD.OdDbAttribute;
						if (attrib != null)
						{
							string value = attrib.textString();
							this.Log("Entity Type " + entity.GetType().ToStandardString() + ": " + entity.objectId().getHandle().ToString() + " contains Attribute:" + value);
							if (attrib.isMTextAttribute())
							{
								attrib.getMTextAttribute();
							}

						}
						attribIter.step();
					}
				}
			}
		}

		/// <summary>
		/// Records the insertion point of a block reference and, when any attribute has text, an
		/// XML list of those texts. Unlike the other parsers, EntityType is left unset here.
		/// </summary>
		public void ParseEntityBlockReference(Teigha.TD.OdDbEntity entity)
		{
			Teigha.TD.OdDbBlockReference bref = entity as Teigha.TD.OdDbBlockReference;
			if (bref != null)
			{
				Teigha.Core.OdGePoint3d point = bref.position();
				this.Log("BlockReference " + (++this.blockrefcount).ToString() + ": BlockID[" + entity.blockId().getHandle().ToString() + "] " + entity.objectId().getHandle().ToString() + "\t" + point.ToString());
				CadPoint cadPoint = new CadPoint();
				cadPoint.Handle = entity.objectId().getHandle().ToUInt64();
				cadPoint.Layer = entity.layer();
				cadPoint.X = point.x;
				cadPoint.Y = point.y;

				// The point is added to the list before its Attribute is filled in below.
				this.BlockReferencePointList.Add(cadPoint);

				//Build Attribute
				string attributesString = "<Attributes>";
				var hasAttributes = false;
				Teigha.TD.OdDbObjectIterator attribIter = bref.attributeIterator();
				attribIter.start();
				while (!attribIter.done())
				{
					Teigha.TD.OdDbAttribute attrib = attribIter.entity() as Teigha.TD.OdDbAttribute;
					if (attrib != null)
					{
						attrib.fieldLength();
						string value = attrib.textString();
						// Empty attribute texts are left out. Attributes "A<1" and "" give
						// <Attributes><Attribute>A&lt;1</Attribute></Attributes>.
						if (!string.IsNullOrEmpty(value))
						{
							hasAttributes = true;

							attributesString += "<Attribute>" + System.Security.SecurityElement.Escape(value) + "</Attribute>";

						}

						if (attrib.isMTextAttribute())
						{
							attrib.getMTextAttribute();
						}
					}
					attribIter.step();
				}

				attributesString += "</Attributes>";

				// When no attribute has text, Attribute keeps its default value rather than
				// getting an empty <Attributes></Attributes>.
				if (hasAttributes)
				{
					cadPoint.Attribute = attributesString;
					this.Log(attributesString);
				}
			}
		}

	}
}
