# Cast Shadows On Raster, ground from a DEM raster: the output covers the DEM's extent at the cell
# size, each cell counting the sun positions in which it lies in the buildings' shadow (NoData where
# the DEM has none).
import math

import numpy

import arcpy
import shadows

table, azimuth_field, inclination_field, multipatches, dem, output, cellsize = shadows.parameters()
cellsize = float(cellsize)
positions = shadows.sun_positions(table, azimuth_field, inclination_field)
faces = shadows.building_faces(multipatches)
arcpy.AddMessage("%d sun positions, %d building faces" % (len(positions), len(faces)))

# The DEM's height at each output cell's centre (the DEM cell holding it).
raster = arcpy.Raster(dem)
heights = arcpy.RasterToNumPyArray(raster, numpy.nan).astype(float)
heights = heights[0] if heights.ndim == 3 else heights
e = raster.extent
cols = max(int(math.ceil((e.XMax - e.XMin) / cellsize - 1e-9)), 1)
rows = max(int(math.ceil((e.YMax - e.YMin) / cellsize - 1e-9)), 1)
ymax = e.YMin + rows * cellsize
c = numpy.floor((numpy.arange(cols) + 0.5) * cellsize / raster.meanCellWidth).astype(int)
r = numpy.floor((e.YMax - ymax + (numpy.arange(rows) + 0.5) * cellsize) / raster.meanCellHeight).astype(int)
ground = numpy.full((rows, cols), numpy.nan)
inside_r, inside_c = (r >= 0) & (r < raster.height), (c >= 0) & (c < raster.width)
ground[numpy.ix_(inside_r, inside_c)] = heights[numpy.ix_(r[inside_r], c[inside_c])]

counts = shadows.shadow_counts(e.XMin, ymax, cellsize, ground, faces, positions)
counts[numpy.isnan(ground)] = -1
shadows.write(counts, e.XMin, e.YMin, cellsize, output, multipatches, -1)
