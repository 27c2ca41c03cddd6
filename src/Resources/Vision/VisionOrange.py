#!/usr/bin/env python3
"""Orange mask of an image and count of the orange pieces in it.

Usage: python VisionOrange.py IMAGE [MASK_OUT]
Prints the number of orange blobs of at least 150 px on stdout and, when
MASK_OUT is given, writes the 0/255 mask there. Same HSV range as the
"ORANGE" colour family of the C# vision (hue 0-25, saturation >= 55,
value >= 45). Python 3 with OpenCV and NumPy (Debian: python3-opencv,
python3-numpy).
"""
import os
import sys

os.environ.setdefault("OPENCV_LOG_LEVEL", "ERROR")

import cv2  # noqa: E402

AREA_MINIMA = 150


def mascara_naranja(img):
    hsv = cv2.cvtColor(img, cv2.COLOR_BGR2HSV)
    mascara = cv2.inRange(hsv, (0, 55, 45), (25, 255, 255))
    kernel = cv2.getStructuringElement(cv2.MORPH_ELLIPSE, (5, 5))
    mascara = cv2.morphologyEx(mascara, cv2.MORPH_OPEN, kernel)
    return cv2.morphologyEx(mascara, cv2.MORPH_CLOSE, kernel)


def contar(mascara):
    contornos, _ = cv2.findContours(mascara, cv2.RETR_EXTERNAL, cv2.CHAIN_APPROX_SIMPLE)
    return sum(1 for c in contornos if cv2.contourArea(c) >= AREA_MINIMA)


def main():
    if len(sys.argv) < 2:
        print(0)
        return 0
    img = cv2.imread(sys.argv[1], cv2.IMREAD_COLOR)
    if img is None:
        print(0)
        return 0
    mascara = mascara_naranja(img)
    if len(sys.argv) > 2:
        cv2.imwrite(sys.argv[2], mascara)
    print(contar(mascara))
    return 0


if __name__ == "__main__":
    sys.exit(main())
