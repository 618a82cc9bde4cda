#!/bin/sh
# Stand-in game: logs the arguments it got beside itself, then stays open a few seconds.
echo "game started with: $*" >> "$(dirname "$0")/game.log"
sleep 3
