APP_DIR ?= stubs/RevitServerChecker

.PHONY: installer
installer:
	dotnet publish src -c Release -r win-x64 --self-contained true \
		-p:PublishSingleFile=true -p:IncludeNativeLibrariesForSelfExtract=true \
		-p:PayloadDir=$(abspath $(APP_DIR)) -o dist
