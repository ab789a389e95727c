/* Stand-in for the vendor's own VISA library (agvisa32): the same simulated VISA as visa32.c, as a library of its own. */
#include "visa32.c"
