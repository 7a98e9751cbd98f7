/*
 * libxinput1_4.so — stands in for Windows' xinput1_4.dll under Mono on Linux.
 * Mono resolves [DllImport("xinput1_4.dll")] to this file when it is on LD_LIBRARY_PATH.
 * XInputGetState: pad N (0..3) is connected while the file padN exists in the folder
 * $GALRITIX_XINPUT_DIR (default /tmp/galritix-xinput); the file holds the pad's wButtons
 * mask as text (decimal or 0x hex). dwPacketNumber changes whenever the state changes.
 */
#include <pthread.h>
#include <stdint.h>
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define EXPORT __attribute__((visibility("default")))
#define ERROR_SUCCESS 0
#define ERROR_BAD_ARGUMENTS 160
#define ERROR_DEVICE_NOT_CONNECTED 1167

typedef struct {
    uint16_t wButtons;
    uint8_t bLeftTrigger, bRightTrigger;
    int16_t sThumbLX, sThumbLY, sThumbRX, sThumbRY;
} XINPUT_GAMEPAD;
typedef struct { uint32_t dwPacketNumber; XINPUT_GAMEPAD Gamepad; } XINPUT_STATE;
_Static_assert(sizeof(XINPUT_STATE) == 16, "XINPUT_STATE");

static pthread_mutex_t mu = PTHREAD_MUTEX_INITIALIZER;
static struct { int seen; uint16_t buttons; uint32_t packet; } pads[4];

EXPORT uint32_t XInputGetState(uint32_t user, XINPUT_STATE *st)
{
    if (user > 3 || !st) return ERROR_BAD_ARGUMENTS;
    const char *dir = getenv("GALRITIX_XINPUT_DIR");
    if (!dir || !*dir) dir = "/tmp/galritix-xinput";
    char path[4096], text[64] = "";
    snprintf(path, sizeof path, "%s/pad%u", dir, user);
    FILE *f = fopen(path, "r");
    if (!f) return ERROR_DEVICE_NOT_CONNECTED;
    size_t n = fread(text, 1, sizeof text - 1, f);
    fclose(f);
    text[n] = 0;
    uint16_t buttons = (uint16_t)strtoul(text, NULL, 0);
    pthread_mutex_lock(&mu);
    if (!pads[user].seen || pads[user].buttons != buttons) {
        pads[user].seen = 1;
        pads[user].buttons = buttons;
        pads[user].packet++;
    }
    memset(st, 0, sizeof *st);
    st->dwPacketNumber = pads[user].packet;
    st->Gamepad.wButtons = buttons;
    pthread_mutex_unlock(&mu);
    return ERROR_SUCCESS;
}
