MCS = mcs -pkg:gtk-sharp-2.0

all: bin/FSpot.Utils.dll bin/UndoCacheExample.exe

bin/FSpot.Utils.dll: $(shell find src/lib -name '*.cs')
	mkdir -p bin
	$(MCS) -target:library -out:$@ $^

bin/UndoCacheExample.exe: examples/UndoCacheExample.cs bin/FSpot.Utils.dll
	$(MCS) -r:bin/FSpot.Utils.dll -out:$@ $<

bin/FSpot.Utils.Tests.dll: $(wildcard tests/*.cs) bin/FSpot.Utils.dll
	$(MCS) -target:library -pkg:nunit -r:bin/FSpot.Utils.dll -out:$@ $(wildcard tests/*.cs)

check: bin/FSpot.Utils.Tests.dll
	nunit-console -nologo -noresult $<

clean:
	rm -rf bin

.PHONY: all check clean
