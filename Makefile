# make: build/Installer.exe with the stand-in payload; make test: that, then the tests under Xvfb.
MCS=mcs -nologo -r:System.Windows.Forms -r:System.Drawing
build/Installer.exe: src/Installer.cs build/BlogStudio.exe
	$(MCS) -target:winexe -resource:build/BlogStudio.exe,BlogStudio.Payload -out:$@ src/Installer.cs
build/BlogStudio.exe: stubs/BlogStudio.cs
	mkdir -p build && $(MCS) -target:winexe -out:$@ stubs/BlogStudio.cs
build/Tests.exe: tests/Tests.cs build/Installer.exe
	$(MCS) -out:$@ tests/Tests.cs
test: build/Tests.exe
	xvfb-run -a mono build/Tests.exe
.PHONY: test
