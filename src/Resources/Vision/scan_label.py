#!/usr/bin/env python3
"""Reads the QR code (or barcode) of a label image.

Usage: python scan_label.py IMAGE
Prints the decoded text on stdout; prints nothing when no code is found
(PythonVisionService.LeerQRDesdeImagen then returns "0"). Python 3 with
OpenCV, NumPy and ZBar (Debian: python3-opencv, python3-numpy, python3-pyzbar).
"""
import os
import sys

os.environ.setdefault("OPENCV_LOG_LEVEL", "ERROR")

import cv2  # noqa: E402
from pyzbar import pyzbar  # noqa: E402


def variantes(img):
    """The image as read, then grey, enlarged grey and Otsu black/white."""
    yield img
    gris = cv2.cvtColor(img, cv2.COLOR_BGR2GRAY)
    yield gris
    grande = cv2.resize(gris, None, fx=2.0, fy=2.0, interpolation=cv2.INTER_CUBIC)
    yield grande
    _, bn = cv2.threshold(grande, 0, 255, cv2.THRESH_BINARY + cv2.THRESH_OTSU)
    yield bn


def leer_qr(ruta):
    img = cv2.imread(ruta, cv2.IMREAD_COLOR)
    if img is None:
        return ""
    for imagen in variantes(img):
        for codigo in pyzbar.decode(imagen):
            texto = codigo.data.decode("utf-8", errors="replace").strip()
            if texto:
                return texto
    return ""


def main():
    if len(sys.argv) < 2:
        return 0
    texto = leer_qr(sys.argv[1])
    if texto:
        print(texto)
    return 0


if __name__ == "__main__":
    sys.exit(main())
