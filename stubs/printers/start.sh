#!/usr/bin/env bash
# Stand-in label printers: a local CUPS scheduler with one cups-pdf queue per printer name the
# program prints to (PRINTERWO, PRINTERWO1-3, PRINTERSINGLE, PRINTERSINGLE1-3). Mono's
# System.Drawing.Printing lists them in PrinterSettings.InstalledPrinters and each job becomes a
# PDF in ${LABELS_PDF_DIR:-$HOME/PDF}/<QUEUE>/. Needs Debian's cups, cups-client and
# printer-driver-cups-pdf. Safe to run more than once; returns at once.
set -euo pipefail
queues="PRINTERWO PRINTERWO1 PRINTERWO2 PRINTERWO3 PRINTERSINGLE PRINTERSINGLE1 PRINTERSINGLE2 PRINTERSINGLE3"
out=${LABELS_PDF_DIR:-$HOME/PDF}
ppd=lsb/usr/cups-pdf/CUPS-PDF_noopt.ppd

if ! lpstat -r 2>/dev/null | grep -q "is running"; then
  mkdir -p /run/cups
  cupsd
  for _ in $(seq 50); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.2; done
fi

for q in $queues; do
  mkdir -p "$out/$q"
  # cups-pdf:/<QUEUE> makes the backend read /etc/cups/cups-pdf-<QUEUE>.conf: one folder a queue.
  conf=/etc/cups/cups-pdf-$q.conf
  want="Out $out/$q"
  [ -f "$conf" ] && grep -qxF "$want" "$conf" || printf '%s\nLabel 2\n' "$want" > "$conf"
  lpstat -p "$q" >/dev/null 2>&1 || lpadmin -p "$q" -v "cups-pdf:/$q" -E -m "$ppd"
  cupsenable "$q"; cupsaccept "$q"
done
