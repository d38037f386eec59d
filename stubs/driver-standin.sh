#!/bin/sh
# Stand-in for <AppName>Driver.exe, the suite's external driver, which is not part of this code.
# It reads -IF"job" and -OUTPATH"folder", writes the job converted to PDF by Ghostscript into that
# folder, and exits 0. make-install.sh copies it into an install folder under the driver's name.
for arg in "$@"; do
  case "$arg" in
    -IF*) job="${arg#-IF}" ;;
    -OUTPATH*) outpath="${arg#-OUTPATH}" ;;
  esac
done
name=$(basename "$job")
gs -q -dNOPAUSE -dBATCH -dSAFER -sDEVICE=pdfwrite -sOutputFile="$outpath/${name%.*}.pdf" "$job" >/dev/null 2>&1
exit 0
