"""Stand-in for arcpy, the Python package of ArcGIS Pro (the host program, which can't be had here): the one call the
add-in's scripts make, management.CopyRaster, over GDAL. Pro's Python as the build lays it out
(Python/envs/arcgispro-py3/python.exe) puts this folder's parent on the path.
"""
from . import management  # noqa: F401
