#!/usr/bin/env bash
# Stand-in for the TIA Portal Openness V14 SP1 installer: registers the stand-in Siemens.Engineering.dll
# under HKLM\SOFTWARE\Siemens\Automation\Openness\14.0\PublicAPI\14.0.1.0 in the registry that Mono keeps.
set -e
dll=$(realpath "${1:-$(dirname "$0")/Siemens.Engineering/bin/Debug/net48/Siemens.Engineering.dll}")
key=${MONO_REGISTRY_PATH:-/etc/mono/registry}/LocalMachine/software/siemens/automation/openness/14.0/publicapi/14.0.1.0
mkdir -p "$key"
printf '<values>\n<value name="Siemens.Engineering" type="string">%s</value>\n</values>\n' "$dll" > "$key/values.xml"
echo "Openness V14 SP1 registered: $dll"
