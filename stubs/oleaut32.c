/* Stand-in for OLEAUT32.DLL on Linux: BSTRs, UTF-16 text behind a 4-byte byte-length prefix. */
#include <stdint.h>
#include <stdlib.h>
#include <string.h>

uint16_t *SysAllocString(const uint16_t *text)
{
    if (text == NULL)
        return NULL;
    uint32_t length = 0;
    while (text[length] != 0)
        length++;
    uint32_t *block = malloc(4 + (length + 1) * 2);
    if (block == NULL)
        return NULL;
    block[0] = length * 2;
    memcpy(block + 1, text, (length + 1) * 2);
    return (uint16_t *)(block + 1);
}

void SysFreeString(uint16_t *text)
{
    if (text != NULL)
        free((uint32_t *)text - 1);
}
