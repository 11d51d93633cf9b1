# Stands in for the version file of the installed tool, which is not part of this project.
PHIEN_BAN = "1.0.0"
