/*
 * xUnit tests that build small .shp files byte by byte in a temporary folder and check what
 * ShapeFileReader makes of them. Write lays out a 100-byte header and then each record's number,
 * length and content. Open passes the result straight to a new reader. The tests cover the header,
 * a record walk for each supported shape type, null records, Reset and Close, and records that end
 * the walk. The constructor creates the folder and Dispose deletes it with all its files.
 */
using System;
using System.IO;
using Xunit;

namespace ET.ShapeFile.Tests
{
	public class ShapeFileReaderTests : IDisposable
	{
		/// <summary>
		/// xUnit builds a new instance for each test, so each test gets its own random folder.
		/// </summary>
		private string folder = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());

		public ShapeFileReaderTests() { Directory.CreateDirectory(folder); }
		public void Dispose() { Directory.Delete(folder, true); }

		/// <summary>
		/// Packs one record's values, shape type first; R(1, 10.0, 20.0) is a Point record at (10,
		/// 20).
		/// </summary>
		private static object[] R(params object[] values) { return values; }

		private static void WriteBigEn(BinaryWriter writer, int value)
		{
			// Most significant byte first, so 258 becomes 0, 0, 1, 2; the record number, the
			// record length and the file length use this order.
			writer.Write(new byte[] { (byte)(value >> 24), (byte)(value >> 16), (byte)(value >> 8), (byte)value });
		}

		// Writes a .shp file, the header's box 1, 2, 3, 4, Z 5 to 6 and M 7 to 8; each record
		// holds its shape type and values, ints as Int32 and doubles as Double
		private string Write(string name, int shapeType, params object[][] records)
		{
			MemoryStream file = new MemoryStream();
			BinaryWriter writer = new BinaryWriter(file);
			WriteBigEn(writer, 9994);
			// These fill offsets 4 to 27, so the version lands at offset 28 and the shape type at
			// 32, both little-endian as BinaryWriter writes them.
			writer.Write(new byte[24]);		// Unused, then the file length written below
			writer.Write(1000);
			writer.Write(shapeType);
			// Eight doubles fill offsets 36 to 99, which makes the header 100 bytes.
			for(int i=1; i<=8; i++) writer.Write((double)i);
			for(int i=0; i<records.Length; i++) {
				WriteBigEn(writer, i + 1);
				int length = 0;		// In 16-bit words
				// Counts content only, not the 8-byte record header: R(1, 10.0, 20.0) gives 2 + 4
				// + 4 = 10 words.
				foreach(object value in records[i]) length += value is int ? 2 : 4;
				WriteBigEn(writer, length);
				foreach(object value in records[i]) {
					if (value is int) writer.Write((int)value);
					else writer.Write((double)value);
				}
			}
			file.Position = 24;
			// Overwrites the zero placeholder with the whole length in words: one Point record
			// gives 100 + 8 + 20 = 128 bytes, so 64, as the header test expects.
			WriteBigEn(writer, (int)file.Length / 2);
			string path = Path.Combine(folder, name);
			File.WriteAllBytes(path, file.ToArray());
			return path;
		}

		private ShapeFileReader Open(int shapeType, params object[][] records)
		{
			// Each call rewrites data.shp in the test's folder.
			return new ShapeFileReader(Write("data.shp", shapeType, records));
		}

		[Fact]
		public void OpensLowerAndUpperCaseNamesReadOnlyAndReadsTheHeader()
		{
			string path = Write("data.shp", 1, R(1, 10.0, 20.0));
			// The read-only attribute checks that the reader opens the file without asking for
			// write access.
			File.SetAttributes(path, FileAttributes.ReadOnly);
			ShapeFileReader reader = new ShapeFileReader(path);
			MainFileHeader header = reader.MainHeader;
			Assert.Equal(9994, header.FileCode);
			Assert.Equal(64, header.FileLength);
			Assert.Equal(1000, header.Version);
			Assert.Equal(ShapeTypes.Point, header.ShapeType);
			Assert.Equal(new Box(1, 2, 3, 4), header.BoundingBox);
			Assert.Equal(new double[] { 5, 6, 7, 8 }, new double[] { header.MinZ, header.MaxZ, header.MinM, header.MaxM });
			reader.Close();

			// A header with no records is enough to read the shape type.
			reader = new ShapeFileReader(Write("UPPER.SHP", 8));
			Assert.Equal(ShapeTypes.Multipoint, reader.MainHeader.ShapeType);
			reader.Close();
			Assert.Throws<FileNotFoundException>(() => new ShapeFileReader(Path.Combine(folder, "none.shp")));
		}

		[Fact]
		public void Reads2DRecords()
		{
			ShapeFileReader reader = Open(1, R(1, 10.0, 20.0), R(1, 30.0, 40.0));
			Assert.Equal(-1, reader.CurrentIndex);
			Assert.True(reader.MoveNext());
			Assert.Equal(0, reader.CurrentIndex);
			Assert.Equal(new Point(10, 20), reader.Current);
			Assert.True(reader.MoveNext());
			Assert.Equal(1, reader.CurrentIndex);
			Assert.Equal(new Point(30, 40), reader.Current);
			Assert.False(reader.MoveNext());

			// Multipoint content is the box, the point count and then X, Y pairs, so point 1 is
			// (3, 4).
			reader = Open(8, R(8, 1.0, 2.0, 3.0, 4.0, 2, 1.0, 2.0, 3.0, 4.0));
			Assert.True(reader.MoveNext());
			MultiPoint multiPoint = (MultiPoint)reader.Current;
			Assert.Equal(new Box(1, 2, 3, 4), multiPoint.BoundingBox);
			Assert.Equal(2, multiPoint.NumPoints);
			Assert.Equal(new Point(3, 4), multiPoint[1]);

			// Part starts 0 and 2 put points 0 and 1 in part 0 and point 2 in part 1.
			reader = Open(3, R(3, 0.0, 0.0, 5.0, 6.0, 2, 3, 0, 2, 0.0, 0.0, 1.0, 1.0, 5.0, 6.0));
			Assert.True(reader.MoveNext());
			Polyline polyline = (Polyline)reader.Current;
			Assert.Equal(new Box(0, 0, 5, 6), polyline.BoundingBox);
			Assert.Equal(2, polyline.NumParts);
			Assert.Equal(0, polyline.Parts[0]);
			Assert.Equal(2, polyline.Parts[1]);
			Assert.Equal(3, polyline.NumPoints);
			Assert.Equal(new Point(5, 6), polyline[2]);

			reader = Open(5, R(5, 0.0, 0.0, 1.0, 1.0, 1, 4, 0, 0.0, 0.0, 1.0, 0.0, 1.0, 1.0, 0.0, 0.0));
			Assert.True(reader.MoveNext());
			Polygon polygon = (Polygon)reader.Current;
			Assert.Equal(new Box(0, 0, 1, 1), polygon.BoundingBox);
			Assert.Equal(1, polygon.NumParts);
			Assert.Equal(4, polygon.NumPoints);
			Assert.Equal(new Point(1, 1), polygon[2]);
			Assert.False(reader.MoveNext());
		}

		[Fact]
		public void ReadsZRecords()
		{
			ShapeFileReader reader = Open(11, R(11, 1.0, 2.0, 3.0, 4.0));
			Assert.True(reader.MoveNext());
			PointZ point = (PointZ)reader.Current;
			Assert.Equal(new double[] { 1, 2, 3, 4 }, XYZM(point));

			// Z and M values follow the points, each as a range and then one value per point, so
			// point 1 gets Z 6 and M 8.
			reader = Open(18, R(18, 1.0, 2.0, 3.0, 4.0, 2, 1.0, 2.0, 3.0, 4.0, 5.0, 6.0, 5.0, 6.0, 7.0, 8.0, 7.0, 8.0));
			Assert.True(reader.MoveNext());
			MultiPointZ multiPoint = (MultiPointZ)reader.Current;
			Assert.Equal(new Box(1, 2, 3, 4), multiPoint.BoundingBox);
			Assert.Equal(new double[] { 5, 6, 7, 8 }, new double[] { multiPoint.MinZ, multiPoint.MaxZ, multiPoint.MinM, multiPoint.MaxM });
			Assert.Equal(new double[] { 3, 4, 6, 8 }, XYZM(multiPoint[1]));

			// Three points (0, 0), (1, 2) and (3, 4), then Z range 5 to 7 with Z values 5, 6, 7,
			// and M range 8 to 9 with M values 8, 9, 8.5.
			reader = Open(13, R(13, 0.0, 0.0, 3.0, 4.0, 2, 3, 0, 2, 0.0, 0.0, 1.0, 2.0, 3.0, 4.0,
				5.0, 7.0, 5.0, 6.0, 7.0, 8.0, 9.0, 8.0, 9.0, 8.5));
			Assert.True(reader.MoveNext());
			PolylineZ polyline = (PolylineZ)reader.Current;
			Assert.Equal(new Box(0, 0, 3, 4), polyline.BoundingBox);
			Assert.Equal(2, polyline.Parts[1]);
			Assert.Equal(new double[] { 5, 7, 8, 9 }, new double[] { polyline.MinZ, polyline.MaxZ, polyline.MinM, polyline.MaxM });
			Assert.Equal(new double[] { 3, 4, 7, 8.5 }, XYZM(polyline[2]));

			// Without the optional M fields; the next record is read whole
			reader = Open(13, R(13, 0.0, 0.0, 1.0, 1.0, 1, 2, 0, 0.0, 0.0, 1.0, 1.0, 5.0, 6.0, 5.0, 6.0),
				R(13, 0.0, 0.0, 2.0, 2.0, 1, 2, 0, 0.0, 0.0, 2.0, 2.0, 7.0, 8.0, 7.0, 8.0));
			Assert.True(reader.MoveNext());
			// With the content ending after the Z values, M reads as 0.
			Assert.Equal(new double[] { 1, 1, 6, 0 }, XYZM(((PolylineZ)reader.Current)[1]));
			Assert.True(reader.MoveNext());
			Assert.Equal(new double[] { 2, 2, 8, 0 }, XYZM(((PolylineZ)reader.Current)[1]));
			Assert.False(reader.MoveNext());

			reader = Open(15, R(15, 0.0, 0.0, 1.0, 1.0, 1, 3, 0, 0.0, 0.0, 1.0, 1.0, 0.0, 0.0,
				1.0, 2.0, 1.0, 2.0, 1.0, 3.0, 4.0, 3.0, 4.0, 3.0));
			Assert.True(reader.MoveNext());
			PolygonZ polygon = (PolygonZ)reader.Current;
			Assert.Equal(new Box(0, 0, 1, 1), polygon.BoundingBox);
			Assert.Equal(1, polygon.NumParts);
			Assert.Equal(new double[] { 1, 2, 3, 4 }, new double[] { polygon.MinZ, polygon.MaxZ, polygon.MinM, polygon.MaxM });
			// Point 1 takes the second Z value 2 and the second M value 4.
			Assert.Equal(new double[] { 1, 1, 2, 4 }, XYZM(polygon[1]));
		}

		[Fact]
		public void ReadsMultipatchRecords()
		{
			// Part type codes 0 and 2 come back as TriangleStrip and OuterRing, and four points
			// are followed by Z values 1 to 4 and M values 5 to 8.
			ShapeFileReader reader = Open(31, R(31, 0.0, 0.0, 1.0, 1.0, 2, 4, 0, 2, 0, 2,
				0.0, 0.0, 1.0, 0.0, 1.0, 1.0, 0.0, 1.0, 1.0, 4.0, 1.0, 2.0, 3.0, 4.0, 5.0, 8.0, 5.0, 6.0, 7.0, 8.0));
			Assert.True(reader.MoveNext());
			Multipatch patch = (Multipatch)reader.Current;
			Assert.Equal(new Box(0, 0, 1, 1), patch.BoundingBox);
			Assert.Equal(2, patch.NumParts);
			Assert.Equal(2, patch.Parts[1]);
			Assert.Equal(MultipatchPartTypes.TriangleStrip, patch.PartTypes[0]);
			Assert.Equal(MultipatchPartTypes.OuterRing, patch.PartTypes[1]);
			Assert.Equal(4, patch.NumPoints);
			Assert.Equal(new double[] { 1, 4, 5, 8 }, new double[] { patch.ZRange1, patch.ZRange2, patch.MRange1, patch.MRange2 });
			Assert.Equal(new double[] { 0, 1, 4, 8 }, XYZM(patch[3]));
		}

		[Fact]
		public void ReadsEveryNullRecord()
		{
			// R(0) is a record whose content is only its type, 2 words long.
			ShapeFileReader reader = Open(0, R(0), R(0), R(0));
			for(int i=0; i<3; i++) {
				Assert.True(reader.MoveNext());
				Assert.Equal(i, reader.CurrentIndex);
				Assert.Null(reader.Current);
			}
			Assert.False(reader.MoveNext());

			reader = Open(5, R(0), R(5, 0.0, 0.0, 1.0, 1.0, 1, 4, 0, 0.0, 0.0, 1.0, 0.0, 1.0, 1.0, 0.0, 0.0));	// Also in a Polygon file
			Assert.True(reader.MoveNext());
			Assert.Null(reader.Current);
			Assert.True(reader.MoveNext());
			Assert.Equal(4, ((Polygon)reader.Current).NumPoints);
		}

		[Fact]
		public void ResetStartsAgainAndCloseClosesTheFile()
		{
			ShapeFileReader reader = Open(1, R(1, 10.0, 20.0), R(1, 30.0, 40.0));
			Assert.True(reader.MoveNext());
			Assert.True(reader.MoveNext());
			// Reset goes back to before the first record, as in a new reader.
			reader.Reset();
			Assert.Equal(-1, reader.CurrentIndex);
			Assert.True(reader.MoveNext());
			Assert.Equal(0, reader.CurrentIndex);
			Assert.Equal(new Point(10, 20), reader.Current);
			reader.Close();
			// After Close the walk reports false rather than throwing.
			Assert.False(reader.MoveNext());
		}

		[Fact]
		public void BadRecordsStopTheWalk()
		{
			// The walk ends with false at a bad record, not with an exception.
			ShapeFileReader reader = Open(1, R(1, 10.0, 20.0), R(3, 0.0, 0.0, 1.0, 1.0, 0, 0));
			Assert.True(reader.MoveNext());
			Assert.False(reader.MoveNext());			// Another type than the header's
			Assert.False(Open(8, R(8, 0.0, 0.0, 1.0, 1.0, 1000, 1.0, 1.0)).MoveNext());	// More points than the file holds
			Assert.False(Open(21, R(21, 1.0, 2.0, 3.0)).MoveNext());	// PointM, not in ShapeTypes
		}

		private static double[] XYZM(PointZ point)
		{
			// Flattens a point so Assert.Equal can compare all four coordinates as one array.
			return new double[] { point.X, point.Y, point.Z, point.M };
		}
	}
}
