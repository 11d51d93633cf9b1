@echo off
rem Stands in for the start of the installed tool, which is not part of this project.
echo The installed tool would start here.
pause
