# Cast Shadows On Raster, ground at a constant height: the output covers the buildings and, on every
# side, the reach of their longest shadow, at the cell size (aligned on multiples of it, leaving out
# rounding slivers); each cell counts the sun positions in which it lies in the buildings' shadow.
import math

import numpy

import arcpy
import shadows

table, azimuth_field, inclination_field, multipatches, height, output, cellsize = shadows.parameters()
cellsize, height = float(cellsize), float(height)
positions = shadows.sun_positions(table, azimuth_field, inclination_field)
faces = shadows.building_faces(multipatches)
arcpy.AddMessage("%d sun positions, %d building faces" % (len(positions), len(faces)))
if not faces:
    raise RuntimeError("The multipatches hold no faces: " + multipatches)

reach = shadows.shadow_reach(faces, height, positions)
vertices = numpy.vstack(faces)
xmin = math.floor((vertices[:, 0].min() - reach) / cellsize + 1e-9) * cellsize
ymin = math.floor((vertices[:, 1].min() - reach) / cellsize + 1e-9) * cellsize
cols = max(int(math.ceil((vertices[:, 0].max() + reach - xmin) / cellsize - 1e-9)), 1)
rows = max(int(math.ceil((vertices[:, 1].max() + reach - ymin) / cellsize - 1e-9)), 1)
ground = numpy.full((rows, cols), height)

counts = shadows.shadow_counts(xmin, ymin + rows * cellsize, cellsize, ground, faces, positions)
shadows.write(counts, xmin, ymin, cellsize, output, multipatches)
