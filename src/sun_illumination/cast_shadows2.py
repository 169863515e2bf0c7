# Cast Shadows On Raster, ground at a constant height: the output covers the buildings and their
# shadows at the cell size (aligned on multiples of it), each cell counting the sun positions in which
# it lies in the buildings' shadow.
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

xmin, ymin, xmax, ymax = shadows.shadow_reach(faces, height, positions)
xmin, ymin = math.floor(xmin / cellsize) * cellsize, math.floor(ymin / cellsize) * cellsize
cols = max(int(math.ceil((xmax - xmin) / cellsize)), 1)
rows = max(int(math.ceil((ymax - ymin) / cellsize)), 1)
ground = numpy.full((rows, cols), height)

counts = shadows.shadow_counts(xmin, ymin + rows * cellsize, cellsize, ground, faces, positions)
shadows.write(counts, xmin, ymin, cellsize, output, multipatches)
