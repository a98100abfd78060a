# PELVERIA: stand-in'lerin derlenmesi, testler ve programın stand-in'lerle başlatılması
OUT = src/bin/Debug/net48
TESTOUT = tests/bin/Debug/net48
STUBENV = MONO_IOMAP=all LD_LIBRARY_PATH=$(CURDIR)/stubs/lib LD_PRELOAD=$(CURDIR)/stubs/lib/libptyioctl.so

stubs:
	mkdir -p stubs/lib
	gcc -shared -fPIC -Wall -o stubs/lib/libwinapi.so stubs/winapi.c
	for dll in hid setupapi kernel32 user32; do ln -sf libwinapi.so stubs/lib/lib$$dll.so; done
	gcc -shared -fPIC -Wall -o stubs/lib/libptyioctl.so stubs/ptyioctl.c -ldl

test: stubs
	dotnet build tests
	cd $(TESTOUT) && $(STUBENV) mono xunit.console.exe PELVERIA.Tests.dll -parallel none

start: stubs
	dotnet build src
	cd $(OUT) && mkdir -p hid && printf '\0\0' > hid/vid_04d8_pid_003f && printf '\0\0' > serial.state && \
	{ python3 $(CURDIR)/stubs/altazo_serial.py "$$(sed -n 's/^comport=//p' DIOIP.dat)" serial.state & serial=$$!; \
	HID_DEVICES=hid $(STUBENV) xvfb-run -a mono PELVERIA.exe; kill $$serial; }

.PHONY: stubs test start
