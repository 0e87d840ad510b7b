@echo off
rem Stand-in for the real installer: the update check finds it through manifest.json beside it.
echo This stands in for the Screen Blackbox installer. A real one would replace the program now.
pause
