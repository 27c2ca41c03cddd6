#!/usr/bin/env bash
# POKAYOKE machine stand-in: creates the machine's SQLite database (Result table) that the
# MelmeVexDb setting points at. Rows are added with `stubs/pokayoke/machine.py result PARTNO`.
# Safe to run more than once; returns at once.
set -euo pipefail
python3 "$(dirname "$0")/machine.py" init
