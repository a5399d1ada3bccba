#!/usr/bin/env bash
# Stand-in for a printer (a device that a test machine does not have): Debian's CUPS with a PDF queue
# (cups-pdf) set as the default printer, so that Windows Forms' print preview opens under Mono
# (without any printer it refuses: "No printers are installed"). Printed pages land as PDF files in
# /var/spool/cups-pdf/ANONYMOUS or ~/PDF. Run as root.
set -euo pipefail
if ! command -v cupsd >/dev/null || [ ! -e /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd ]; then
  DEBIAN_FRONTEND=noninteractive apt-get install -y -qq cups printer-driver-cups-pdf >/dev/null
fi
pgrep -x cupsd >/dev/null || cupsd
for i in $(seq 1 20); do lpstat -r 2>/dev/null | grep -q "is running" && break; sleep 0.5; done
lpadmin -p PDF -v cups-pdf:/ -P /usr/share/ppd/cups-pdf/CUPS-PDF_opt.ppd -E
lpadmin -d PDF
lpstat -d
