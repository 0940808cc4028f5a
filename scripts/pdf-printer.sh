#!/usr/bin/env bash
# Makes a CUPS-PDF queue named PDF the default printer, which Mono's printing goes through here:
# starts the CUPS daemon without systemd if it is not running, then adds the queue if it is missing.
# Installs nothing (needs cups, cups-client and printer-driver-cups-pdf); safe to run again.
# Printed files land in ~/PDF of the user who printed.
set -euo pipefail

running() { lpstat -r 2>/dev/null | grep -q 'scheduler is running'; }

if ! running; then
    cupsd
    for _ in $(seq 50); do
        running && break
        sleep 0.2
    done
    running || { echo "pdf-printer.sh: the CUPS daemon did not start" >&2; exit 1; }
fi

if ! lpstat -p PDF >/dev/null 2>&1; then
    lpadmin -p PDF -E -v cups-pdf:/ -m lsb/usr/cups-pdf/CUPS-PDF_opt.ppd -o printer-is-shared=no
fi
lpadmin -d PDF
