/*
 * Stand-in for the FM tuner driver silradio.dll, a device that is not here. It plays a tuner chip
 * over a simulated band: the stations come from the file that the environment variable
 * SILRADIO_STATIONS names, one a line: "<frequency in kHz> <stereo 0|1> <RDS text>", e.g.
 * "99500 1 RADIO ONE". Frequencies are in kHz; the band is 87500 to 108000.
 */
#include <stdio.h>
#include <stdlib.h>
#include <string.h>

#define BAND_LOW 87500
#define BAND_HIGH 108000
#define MAX_STATIONS 64

typedef struct
{
    int frequency;
    int stereo;
    char rds[256];
} station;

static station stations[MAX_STATIONS];
static int station_count;
static int powered;
static int muted = 1;
static int current = BAND_LOW;

static void load_stations(void)
{
    const char *path = getenv("SILRADIO_STATIONS");
    FILE *file = path ? fopen(path, "r") : NULL;
    char line[300];
    station_count = 0;
    while (file && station_count < MAX_STATIONS && fgets(line, sizeof line, file))
    {
        station *s = &stations[station_count];
        int used = 0;
        if (sscanf(line, "%d %d %n", &s->frequency, &s->stereo, &used) < 2) continue;
        strncpy(s->rds, line + used, sizeof s->rds - 1);
        s->rds[strcspn(s->rds, "\r\n")] = 0;
        station_count++;
    }
    if (file) fclose(file);
}

static station *station_at(int frequency)
{
    for (int i = 0; i < station_count; i++)
        if (stations[i].frequency == frequency) return &stations[i];
    return NULL;
}

void DontUseInternalAudio(void)
{
}

int HWInit(void)
{
    load_stations();
    powered = 1;
    return 1;
}

int HWDeInit(void)
{
    powered = 0;
    return 1;
}

int FMTune(int frequency)
{
    if (!powered) return 0;
    current = frequency < BAND_LOW ? BAND_LOW : frequency > BAND_HIGH ? BAND_HIGH : frequency;
    return 1;
}

/* How far a seek (up when seek_up is set, else down) goes from one frequency to another, past the band's end and round. */
static int seek_distance(int from, int to, int seek_up)
{
    int distance = seek_up ? to - from : from - to;
    return distance > 0 ? distance : distance + BAND_HIGH - BAND_LOW + 1;
}

/* Seeks up when seek_up is set, else down, to the next station, wrapping at the band's ends. */
int SeekStation(int seek_up)
{
    int best = 0;
    if (!powered) return current;
    for (int i = 0; i < station_count; i++)
        if (best == 0 || seek_distance(current, stations[i].frequency, seek_up) < seek_distance(current, best, seek_up))
            best = stations[i].frequency;
    if (best != 0) current = best;
    return current;
}

int GetCurrStation(void)
{
    return current;
}

void SetMute(int mute)
{
    muted = mute;
}

int IsStereo(void)
{
    station *s = station_at(current);
    return powered && s && s->stereo;
}

/* The RDS text of the tuned station, or "..." while none is received. */
int VB_GetRDS(char *buffer, short *length)
{
    station *s = powered ? station_at(current) : NULL;
    const char *text = s && s->rds[0] ? s->rds : "...";
    strcpy(buffer, text);
    *length = (short)strlen(text);
    return 1;
}
