#!/usr/bin/env python3
"""Tells whether a label is present in the label ROI image.

Usage: python detect_label_presence.py ROI_IMAGE
Prints ETIQUETA when a label is found, NO_ETIQUETA otherwise (ConfirmEtiquetaMini
lets the QR be scanned only on a result other than NO_ETIQUETA). Python 3 with
OpenCV and NumPy (Debian: python3-opencv, python3-numpy).

A label is a bright, low-saturation (white paper) patch that covers a good part
of the ROI, is roughly rectangular and carries dark print (text, QR).
"""
import os
import sys

os.environ.setdefault("OPENCV_LOG_LEVEL", "ERROR")

import cv2  # noqa: E402
import numpy as np  # noqa: E402

AREA_MINIMA = 0.20          # share of the ROI the label must cover
RECTANGULARIDAD_MINIMA = 0.75  # contour area / its minimum bounding rectangle
IMPRESION_MIN, IMPRESION_MAX = 0.01, 0.60  # share of dark pixels inside the label


def hay_etiqueta(ruta):
    img = cv2.imread(ruta, cv2.IMREAD_COLOR)
    if img is None or img.size == 0:
        return False
    alto, ancho = img.shape[:2]

    hsv = cv2.cvtColor(img, cv2.COLOR_BGR2HSV)
    blanco = cv2.inRange(hsv, (0, 0, 150), (180, 70, 255))
    # Closing with a kernel of ~4% of the ROI fills the printed marks so the label is one blob.
    k = max(3, int(min(alto, ancho) * 0.04) | 1)
    kernel = cv2.getStructuringElement(cv2.MORPH_RECT, (k, k))
    blanco = cv2.morphologyEx(blanco, cv2.MORPH_CLOSE, kernel)
    blanco = cv2.morphologyEx(blanco, cv2.MORPH_OPEN, kernel)

    contornos, _ = cv2.findContours(blanco, cv2.RETR_EXTERNAL, cv2.CHAIN_APPROX_SIMPLE)
    if not contornos:
        return False
    mayor = max(contornos, key=cv2.contourArea)
    area = cv2.contourArea(mayor)
    if area < AREA_MINIMA * alto * ancho:
        return False

    (_, _), (rw, rh), _ = cv2.minAreaRect(mayor)
    if rw <= 0 or rh <= 0 or area / (rw * rh) < RECTANGULARIDAD_MINIMA:
        return False

    # Dark print inside the label patch.
    mascara = np.zeros((alto, ancho), np.uint8)
    cv2.drawContours(mascara, [mayor], -1, 255, -1)
    gris = cv2.cvtColor(img, cv2.COLOR_BGR2GRAY)
    oscuros = cv2.countNonZero(cv2.bitwise_and((gris < 100).astype(np.uint8) * 255, mascara))
    impresion = oscuros / float(max(1, cv2.countNonZero(mascara)))
    return IMPRESION_MIN <= impresion <= IMPRESION_MAX


def main():
    if len(sys.argv) < 2:
        print("NO_ETIQUETA")
        return 0
    print("ETIQUETA" if hay_etiqueta(sys.argv[1]) else "NO_ETIQUETA")
    return 0


if __name__ == "__main__":
    sys.exit(main())
