STUBS = stubs/libuser32.so stubs/libdwmapi.so
EXE = src/bin/Debug/net48/OpaqueTaskbar.exe
HOST = LD_LIBRARY_PATH=$(CURDIR)/stubs

stubs/libuser32.so: stubs/win32.c
	gcc -shared -fPIC -Wall -o $@ $<

stubs/libdwmapi.so: stubs/win32.c
	gcc -shared -fPIC -Wall -DDWMAPI -o $@ $<

build: $(STUBS)
	dotnet build src

test: $(STUBS)
	dotnet build tests
	$(HOST) TASKBARS=$(CURDIR)/tests/bin/taskbars.txt DWM_LOG=$(CURDIR)/tests/bin/dwm.log xvfb-run -a dotnet test tests --no-build

start: build
	$(HOST) TASKBARS=$(CURDIR)/stubs/taskbars.txt $(if $(DISPLAY),,xvfb-run -a) mono $(EXE) $(ARGS)

.PHONY: build test start
