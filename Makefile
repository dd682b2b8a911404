STUBS := $(CURDIR)/stubs
EXE := src/bin/Debug/net48/Rotator.exe

.PHONY: stubs test run

stubs: stubs/libSRSWrapper.so stubs/libcoredll.so

stubs/lib%.so: stubs/%.c
	gcc -shared -fPIC -Wall -o $@ $<

test: stubs
	MONO_IOMAP=all LD_LIBRARY_PATH=$(STUBS) xvfb-run -a dotnet test tests

# Lays the stand-in device: /windows, /temp and, where none is there yet, a driver file of the
# size the driver check accepts.
run: stubs
	dotnet build src
	mkdir -p /windows /temp
	[ -e /windows/ace_ddi.dll ] || truncate -s 307712 /windows/ace_ddi.dll
	MONO_IOMAP=all LD_LIBRARY_PATH=$(STUBS) mono $(EXE)
