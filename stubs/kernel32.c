/* Sustituto de SetThreadExecutionState, de kernel32.dll de Windows (el pedido de mantener
   encendidos el equipo y la pantalla): guarda el estado, devuelve el anterior y escribe el
   nuevo en la salida de errores. Se compila como biblioteca y se carga con LD_PRELOAD. */
#include <stdio.h>

static unsigned int estado_actual = 0x80000000u; /* ES_CONTINUOUS: nada pedido */

unsigned int SetThreadExecutionState(unsigned int estado)
{
    unsigned int previo = estado_actual;
    estado_actual = estado;
    fprintf(stderr, "SetThreadExecutionState: 0x%08x\n", estado);
    return previo;
}
