/* CheckSum: the checksum of an object's URL, from which Globals and SPPerm make the object's id.
   CalculateChecksum(strFileName, nLength) is the CRC-32 of the first nLength UTF-16 characters of strFileName,
   each character taken as its two bytes, low byte first. Built into the output folder as CheckSum.dll.so. */
#include <stdint.h>

uint32_t CalculateChecksum(const uint16_t *strFileName, int nLength)
{
    uint32_t nCrc = 0xFFFFFFFFu;
    int nChar, nByte, nBit;

    for (nChar = 0; nChar < nLength; nChar++)
    {
        for (nByte = 0; nByte < 2; nByte++)
        {
            nCrc ^= (strFileName[nChar] >> (8 * nByte)) & 0xFFu;
            for (nBit = 0; nBit < 8; nBit++)
                nCrc = (nCrc >> 1) ^ (0xEDB88320u & (0u - (nCrc & 1u)));
        }
    }
    return ~nCrc;
}
