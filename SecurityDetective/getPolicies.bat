@echo off
rem Writes the HTML reports of both default domain GPOs into the current directory, through
rem GetReportsForGPO.wsf beside this file. The one argument is the folder the caller runs in.
cscript //nologo "%~dp0GetReportsForGPO.wsf" "Default Domain Policy" "%~1"
cscript //nologo "%~dp0GetReportsForGPO.wsf" "Default Domain Controllers Policy" "%~1"
