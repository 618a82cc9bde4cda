#!/bin/sh
# Stand-in launcher installer: logs beside itself that it ran.
echo "installer ran" >> "$(dirname "$0")/installer.log"
