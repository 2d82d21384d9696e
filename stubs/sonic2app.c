/* Plain stand-in for the game: it holds only the memory that SA2FastDeath reads and writes.
   Standard input takes `level N`, `state N` and `buttons N`, one a line; after every line it
   prints the player's position and the 2-byte value at 24424488. */
#define _GNU_SOURCE
#include <stdint.h>
#include <stdio.h>
#include <sys/mman.h>
#include <sys/prctl.h>

#define BLOCK 0x1740000
#define BLOCK_SIZE 0x6C0000
#define AT(address, type) ((type *)(uintptr_t)(address))

int main(void)
{
    if (mmap((void *)BLOCK, BLOCK_SIZE, PROT_READ | PROT_WRITE,
             MAP_PRIVATE | MAP_ANONYMOUS | MAP_FIXED_NOREPLACE, -1, 0) != (void *)BLOCK)
    {
        perror("mmap");
        return 1;
    }
    prctl(PR_SET_PTRACER, PR_SET_PTRACER_ANY, 0, 0, 0);

    /* 0x1DEA6E0 -> object, object + 0x34 -> player, player + 0x14 -> x, y, z */
    *AT(0x1DEA6E0, uint32_t) = 0x1DEB000;
    *AT(0x1DEB000 + 0x34, uint32_t) = 0x1DEC000;
    float *position = AT(0x1DEC000 + 0x14, float);
    *AT(24424488, uint16_t) = 1;
    *AT(26430432, uint8_t) = 16;

    char line[256];
    int value;
    while (fgets(line, sizeof line, stdin))
    {
        if (sscanf(line, "level %d", &value) == 1)
            *AT(26430320, uint8_t) = value;
        else if (sscanf(line, "state %d", &value) == 1)
            *AT(26430432, uint8_t) = value;
        else if (sscanf(line, "buttons %d", &value) == 1)
            *AT(27601996, int32_t) = value;
        printf("%g %g %g %d\n", position[0], position[1], position[2], *AT(24424488, uint16_t));
        fflush(stdout);
    }
    return 0;
}
