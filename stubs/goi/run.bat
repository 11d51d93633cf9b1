@echo off
rem Stands in for the start of the installed tool, which is not part of this project.
echo Media Support Tools
pause
