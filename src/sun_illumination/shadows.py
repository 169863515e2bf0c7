# Shadows of multipatch buildings on the ground, shared by cast_shadows.py (ground from a DEM) and
# cast_shadows2.py (ground at a constant height).
#
# The tool's parameters, in ParameterInfo order: 0 sun direction table, 1 azimuth field, 2 inclination
# field (both in degrees; azimuth clockwise from north, inclination above the horizon), 3 multipatches,
# 4 DEM or constant height, 5 output raster, 6 cell size.
#
# A cell lies in shadow for a sun position when the ray from its centre on the ground towards the sun
# meets a face of a building. Each output cell counts the sun positions in which it lies in shadow.
import math

import numpy

import arcpy


def parameters():
    return [arcpy.GetParameterAsText(i) for i in range(7)]


def sun_positions(table, azimuth_field, inclination_field):
    """(azimuth, inclination) of each row, in degrees."""
    with arcpy.da.SearchCursor(table, [azimuth_field, inclination_field]) as rows:
        return [(float(a), float(i)) for a, i in rows if a is not None and i is not None]


def building_faces(multipatches):
    """The faces of all multipatches as arrays of vertices (n x 3), each a planar polygon."""
    faces = []
    with arcpy.da.SearchCursor(multipatches, ["SHAPE@"]) as rows:
        for (shape,) in rows:
            for k in range(shape.partCount if shape else 0):
                part = shape.getPart(k)
                v = numpy.array([[p.X, p.Y, p.Z] for p in part], dtype=float)
                if part.type == "Triangles":
                    faces += [v[i:i + 3] for i in range(0, len(v) - 2, 3)]
                elif part.type == "TriangleStrip":
                    faces += [v[i:i + 3] for i in range(len(v) - 2)]
                elif part.type == "TriangleFan":
                    faces += [v[[0, i, i + 1]] for i in range(1, len(v) - 1)]
                elif len(v) > 2:
                    # A ring: one polygon face (without the closing point).
                    faces.append(v[:-1] if numpy.allclose(v[0], v[-1]) else v)
    return [f for f in faces if len(f) > 2 and not numpy.isnan(f).any()]


def sun_direction(azimuth, inclination):
    a, h = math.radians(azimuth), math.radians(inclination)
    return numpy.array([math.sin(a) * math.cos(h), math.cos(a) * math.cos(h), math.sin(h)])


def shadow_reach(faces, ground, positions):
    """The longest shadow on flat ground at that height: of the highest vertex under the lowest sun."""
    top = max(f[:, 2].max() for f in faces) - ground
    return max([max(top, 0) / math.tan(math.radians(i)) for a, i in positions if i > 0] + [0.0])


def _hits(px, py, pz, face, d):
    """True where the ray from (px, py, pz) along d meets the face (a planar polygon)."""
    c = face - face.mean(axis=0)
    n = numpy.cross(c, numpy.roll(c, -1, axis=0)).sum(axis=0)
    nd = n.dot(d)
    if not n.any() or abs(nd) < 1e-12 * numpy.linalg.norm(n):
        return numpy.zeros(px.shape, bool)
    t = (n[0] * (face[0, 0] - px) + n[1] * (face[0, 1] - py) + n[2] * (face[0, 2] - pz)) / nd
    q = [px + t * d[0], py + t * d[1], pz + t * d[2]]
    # Point in polygon (even-odd) on the plane seen along its largest normal component.
    u, v = [i for i in range(3) if i != int(numpy.argmax(numpy.abs(n)))]
    qu, qv = q[u], q[v]
    inside = numpy.zeros(px.shape, bool)
    with numpy.errstate(divide="ignore", invalid="ignore"):
        for a, b in zip(face, numpy.roll(face, -1, axis=0)):
            crosses = (a[v] > qv) != (b[v] > qv)
            inside ^= crosses & (qu < a[u] + (qv - a[v]) * (b[u] - a[u]) / (b[v] - a[v]))
    return inside & (t > 1e-9)


def shadow_counts(xmin, ymax, cellsize, ground, faces, positions):
    """Counts per cell of a grid (row 0 at the top, ground heights per cell, NaN = no ground)."""
    rows, cols = ground.shape
    xs = xmin + (numpy.arange(cols) + 0.5) * cellsize
    ys = ymax - (numpy.arange(rows) + 0.5) * cellsize
    counts = numpy.zeros(ground.shape, numpy.int32)
    valid = ~numpy.isnan(ground)
    if not valid.any():
        return counts
    gmin, gmax = numpy.nanmin(ground), numpy.nanmax(ground)
    for number, (azimuth, inclination) in enumerate(positions, 1):
        arcpy.AddMessage("Sun position %d of %d: azimuth %g, inclination %g" % (number, len(positions), azimuth, inclination))
        if inclination <= 0:
            # The sun is below the horizon: all the ground lies in shadow.
            counts += valid
            continue
        d = sun_direction(azimuth, inclination)
        shade = numpy.zeros(ground.shape, bool)
        for face in faces:
            # Only cells whose ray can reach the face: its footprint moved away from the sun by the
            # heights it may stand above the ground.
            low, high = max(face[:, 2].min() - gmax, 0) / d[2], max(face[:, 2].max() - gmin, 0) / d[2]
            if high <= 0:
                continue
            sx = [face[:, 0].min() - high * d[0], face[:, 0].max() - high * d[0], face[:, 0].min() - low * d[0], face[:, 0].max() - low * d[0]]
            sy = [face[:, 1].min() - high * d[1], face[:, 1].max() - high * d[1], face[:, 1].min() - low * d[1], face[:, 1].max() - low * d[1]]
            c0, c1 = max(int(math.floor((min(sx) - xmin) / cellsize)), 0), min(int(math.ceil((max(sx) - xmin) / cellsize)), cols)
            r0, r1 = max(int(math.floor((ymax - max(sy)) / cellsize)), 0), min(int(math.ceil((ymax - min(sy)) / cellsize)), rows)
            if c0 >= c1 or r0 >= r1:
                continue
            px, py = numpy.meshgrid(xs[c0:c1], ys[r0:r1])
            shade[r0:r1, c0:c1] |= _hits(px, py, ground[r0:r1, c0:c1], face, d)
        counts += shade & valid
    return counts


def write(counts, xmin, ymin, cellsize, output, multipatches, nodata=None):
    raster = arcpy.NumPyArrayToRaster(counts, arcpy.Point(xmin, ymin), cellsize, cellsize, nodata)
    raster.save(output)
    arcpy.DefineProjection_management(output, arcpy.Describe(multipatches).spatialReference)
    arcpy.AddMessage("Wrote %s: %d columns, %d rows, cell size %g" % (output, counts.shape[1], counts.shape[0], cellsize))
