/*
 * Prints a summary of the shapefile named by the first argument: the header's shape type, box and
 * Z and M ranges, then one line per record from the MoveNext and Current walk with its index and
 * type name. Part and point counts come by reflection through Count, and the reader is closed
 * after the walk.
 */
using System;
using System.Reflection;

namespace ET.ShapeFile.Example
{
	class Program
	{
		static void Main(string[] args)
		{
			ShapeFileReader reader = new ShapeFileReader(args[0]);
			MainFileHeader header = reader.MainHeader;
			Console.WriteLine("{0}, box ({1}, {2}) - ({3}, {4}), Z {5} to {6}, M {7} to {8}", header.ShapeType,
				header.BoundingBox.Min.X, header.BoundingBox.Min.Y, header.BoundingBox.Max.X, header.BoundingBox.Max.Y,
				header.MinZ, header.MaxZ, header.MinM, header.MaxM);

			while(reader.MoveNext()) {
				object shape = reader.Current;
				if (shape == null)
					Console.WriteLine("{0}: null shape", reader.CurrentIndex);
				else
					Console.WriteLine("{0}: {1}, {2} parts, {3} points", reader.CurrentIndex, shape.GetType().Name,
						Count(shape, "NumParts", 0), Count(shape, "NumPoints", 1));
			}
			reader.Close();
		}

		// Point and PointZ have no NumPoints; they, MultiPoint and MultiPointZ have no NumParts
		static object Count(object shape, string name, int none)
		{
			// Gives the property's value, or the fallback when the shape's type has none of that
			// name, so a Point shows 0 parts and 1 point.
			PropertyInfo property = shape.GetType().GetProperty(name);
			return property == null ? none : property.GetValue(shape, null);
		}
	}
}
