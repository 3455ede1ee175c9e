# Builds the full package: TelvoVio.exe with its app\ and docs\ folders side by side.
$root = Split-Path -Parent $PSScriptRoot
dotnet publish "$root\src\TelvoVio.csproj" -c Release -o "$root\package\windows"
exit $LASTEXITCODE
