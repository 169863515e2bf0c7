# Stand-in for the host's Python module: only what the project's scripts call, on the stand-in's storage forms.
#
# Tool parameters are the script's arguments ("#" = empty); messages go to stdout, one a line.
# Feature classes and tables are the JSON files of stubs/ESRI.ArcGIS.Geodatabase/FeatureClass.cs;
# rasters are the TIFF + .tfw (+ .prj) files of stubs/ESRI.ArcGIS.DataSourcesRaster/TiffFile.cs:
# one image, uncompressed, contiguous, rows top to bottom, uint8 / int32 / float32 samples and
# NoData as ASCII text in the GDAL_NODATA tag (42113).
import json
import os
import struct
import sys

import numpy

_NODATA_TAG = 42113


def GetParameterAsText(index):
    text = sys.argv[index + 1] if index + 1 < len(sys.argv) else ""
    return "" if text == "#" else text


def AddMessage(message):
    print(message, flush=True)


class Point(object):
    def __init__(self, X=0.0, Y=0.0, Z=None, M=None):
        self.X, self.Y, self.Z, self.M = X, Y, Z, M


class Extent(object):
    def __init__(self, XMin, YMin, XMax, YMax):
        self.XMin, self.YMin, self.XMax, self.YMax = XMin, YMin, XMax, YMax


class Part(list):
    """The points of one part; type is its stored part type (Ring, Triangles, TriangleStrip, TriangleFan, ...)."""

    def __init__(self, type, points):
        list.__init__(self, points)
        self.type = type


class Geometry(object):
    """A stored shape: its parts."""

    def __init__(self, doc):
        docs = doc.get("Parts") or [doc]
        self._parts = [Part(d["Type"], [Point(*[float(c) for c in p[:4]]) for p in d.get("Points") or []]) for d in docs]
        self.partCount = len(self._parts)

    def getPart(self, index):
        return self._parts[index]


class SpatialReference(object):
    def __init__(self, wkt):
        self._wkt = wkt or ""

    def exportToString(self):
        return self._wkt


def _class_file(path):
    # As FeatureClass.Resolve: the file itself, or in a folder (not a .gdb) "name" for "name.shp".
    if os.path.isfile(path):
        return path
    parent = os.path.dirname(os.path.abspath(path).rstrip("/\\"))
    in_gdb = parent.lower().endswith(".gdb") or os.path.dirname(parent).lower().endswith(".gdb")
    if not in_gdb and not os.path.splitext(path)[1] and os.path.isfile(path + ".shp"):
        return path + ".shp"
    raise IOError("The feature class or table does not exist: " + path)


def _raster_file(path):
    # As the raster workspace: a raster name without an extension is a TIFF ("x.gdb/dem" = x.gdb/dem.tif).
    return path if os.path.splitext(path)[1] else path + ".tif"


class _Description(object):
    def __init__(self, path):
        with open(_class_file(path)) as f:
            self.spatialReference = SpatialReference(json.load(f).get("SpatialReference"))


def Describe(path):
    return _Description(path)


def DefineProjection_management(path, spatial_reference):
    prj = os.path.splitext(_raster_file(path))[0] + ".prj"
    wkt = spatial_reference.exportToString()
    if wkt:
        with open(prj, "w") as f:
            f.write(wkt)
    elif os.path.isfile(prj):
        os.remove(prj)


class _SearchCursor(object):
    """Rows of a table or feature class as tuples of the named fields ("SHAPE@" = the geometry, "OID@" = the OID)."""

    def __init__(self, path, field_names):
        with open(_class_file(path)) as f:
            doc = json.load(f)
        names = {fd["Name"].lower(): fd["Name"] for fd in doc["Fields"]}
        if isinstance(field_names, str):
            field_names = [field_names]
        for name in field_names:
            if name.upper() not in ("SHAPE@", "OID@") and name.lower() not in names:
                raise RuntimeError("Cannot find field '%s' in %s" % (name, path))
        self._rows = [tuple(self._value(row, names, name) for name in field_names) for row in doc["Rows"]]

    @staticmethod
    def _value(row, names, name):
        if name.upper() == "SHAPE@":
            return Geometry(row["Shape"]) if row.get("Shape") else None
        if name.upper() == "OID@":
            return row["OID"]
        return (row.get("Values") or {}).get(names[name.lower()])

    def __iter__(self):
        return iter(self._rows)

    def __enter__(self):
        return self

    def __exit__(self, *args):
        return False


class da(object):
    SearchCursor = _SearchCursor


class Raster(object):
    """A raster file: its grid (extent, cell sizes, width, height), NoData value and cells (bands, rows, columns)."""

    def __init__(self, path=None):
        if path is not None:
            self._read(_raster_file(path))

    def _read(self, path):
        with open(path, "rb") as f:
            data = f.read()
        order = "<" if data[:2] == b"II" else ">"
        tags = {}
        (offset,) = struct.unpack(order + "I", data[4:8])
        (count,) = struct.unpack(order + "H", data[offset:offset + 2])
        formats = {1: "B", 2: "s", 3: "H", 4: "I", 11: "f", 12: "d", 16: "Q"}
        for i in range(count):
            tag, kind, n, value = struct.unpack(order + "HHI4s", data[offset + 2 + 12 * i:offset + 14 + 12 * i])
            code = formats.get(kind, "B")
            size = struct.calcsize(code) * n
            raw = value if size <= 4 else data[struct.unpack(order + "I", value)[0]:][:size]
            tags[tag] = raw[:n].decode("ascii").strip("\0 ") if kind == 2 else struct.unpack(order + code * n, raw[:size])
        width, height = tags[256][0], tags[257][0]
        bands, bits, fmt = tags.get(277, (1,))[0], tags.get(258, (8,))[0], tags.get(339, (1,))[0]
        if tags.get(259, (1,))[0] != 1 or tags.get(284, (1,))[0] != 1:
            raise IOError("Only uncompressed, contiguous rasters are read: " + path)
        dtype = {(8, 1): "u1", (32, 2): "i4", (32, 3): "f4"}[(bits, fmt)]
        pixels = b"".join(data[o:o + n] for o, n in zip(tags[273], tags[279]))
        cells = numpy.frombuffer(pixels, order + dtype, width * height * bands).reshape(height, width, bands)
        self._cells = numpy.ascontiguousarray(cells.transpose(2, 0, 1))
        self.noDataValue = float(tags[_NODATA_TAG]) if tags.get(_NODATA_TAG) else None
        cx, cy, x0, y0 = 1.0, 1.0, 0.0, float(height)
        tfw = os.path.splitext(path)[0] + ".tfw"
        if os.path.isfile(tfw):
            lines = open(tfw).read().split()
            cx, cy = float(lines[0]), -float(lines[3])
            x0, y0 = float(lines[4]) - cx / 2, float(lines[5]) + cy / 2
        self._grid(x0, y0 - height * cy, cx, cy, width, height)

    def _grid(self, xmin, ymin, cx, cy, width, height):
        self.meanCellWidth, self.meanCellHeight, self.width, self.height = cx, cy, width, height
        self.extent = Extent(xmin, ymin, xmin + width * cx, ymin + height * cy)

    def save(self, path):
        """Writes the raster; the pixel type follows the cells' type (uint8, else int32 for integers, else float32)."""
        path = _raster_file(path)
        bands, height, width = self._cells.shape
        kind = self._cells.dtype
        dtype, fmt = ("<u1", 1) if kind in (numpy.uint8, numpy.bool_) else ("<i4", 2) if kind.kind in "iu" else ("<f4", 3)
        pixels = numpy.ascontiguousarray(self._cells.transpose(1, 2, 0)).astype(dtype).tobytes()
        bits = numpy.dtype(dtype).itemsize * 8
        entries = [(256, 4, [width]), (257, 4, [height]), (258, 3, [bits] * bands), (259, 3, [1]), (262, 3, [1]),
                   (273, 4, [0]), (277, 3, [bands]), (278, 4, [height]), (279, 4, [len(pixels)]), (284, 3, [1]),
                   (339, 3, [fmt] * bands)]
        if self.noDataValue is not None:
            text = repr(float(self.noDataValue)) if fmt == 3 else str(int(self.noDataValue))
            entries.append((_NODATA_TAG, 2, text.encode("ascii") + b"\0"))
        # Header, pixels, then the directory with the values that do not fit its entries after it.
        ifd = 8 + len(pixels) + (len(pixels) & 1)
        extra = ifd + 2 + 12 * len(entries) + 4
        head, tail = b"", b""
        for tag, kind, values in entries:
            if tag == 273:
                values = [8]
            raw = values if kind == 2 else struct.pack("<" + ("H" if kind == 3 else "I") * len(values), *values)
            if len(raw) <= 4:
                head += struct.pack("<HHI", tag, kind, len(values)) + raw.ljust(4, b"\0")
            else:
                head += struct.pack("<HHII", tag, kind, len(values), extra + len(tail))
                tail += raw + b"\0" * (len(raw) & 1)
        with open(path, "wb") as f:
            f.write(b"II*\0" + struct.pack("<I", ifd) + pixels + b"\0" * (len(pixels) & 1))
            f.write(struct.pack("<H", len(entries)) + head + struct.pack("<I", 0) + tail)
        x0, y1 = self.extent.XMin + self.meanCellWidth / 2, self.extent.YMax - self.meanCellHeight / 2
        with open(os.path.splitext(path)[0] + ".tfw", "w") as f:
            f.write("\n".join(repr(float(v)) for v in (self.meanCellWidth, 0, 0, -self.meanCellHeight, x0, y1)) + "\n")


def RasterToNumPyArray(in_raster, nodata_to_value=None):
    """The cells as an array (rows, columns; bands first when there are several); NoData cells get nodata_to_value."""
    raster = in_raster if isinstance(in_raster, Raster) else Raster(in_raster)
    cells = raster._cells.copy()
    if nodata_to_value is not None:
        if raster.noDataValue is not None:
            cells = cells.astype(numpy.result_type(cells, numpy.min_scalar_type(nodata_to_value)))
            cells[raster._cells == raster.noDataValue] = nodata_to_value
    return cells[0] if cells.shape[0] == 1 else cells


def NumPyArrayToRaster(in_array, lower_left_corner, x_cell_size, y_cell_size=None, value_to_nodata=None):
    """A raster of the array's cells (row 0 at the top) with its lower-left corner at the point."""
    cells = numpy.asarray(in_array)
    raster = Raster()
    raster._cells = cells.reshape((1,) + cells.shape) if cells.ndim == 2 else cells
    raster.noDataValue = value_to_nodata
    bands, height, width = raster._cells.shape
    raster._grid(lower_left_corner.X, lower_left_corner.Y, x_cell_size, y_cell_size or x_cell_size, width, height)
    return raster
