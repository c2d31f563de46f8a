#!/bin/sh
# The program that the tests name in button_process: it leaves a mark beside itself.
touch "$(dirname "$0")/start-program.started"
