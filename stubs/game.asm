; STAND-IN for the game's executable, which can't be had here: the input to try the patcher on.
; A small PE32 image that holds, at the places Form1.exeSelBtn_Click reads, what the game holds
; there: the text-wrap routines, strlen and the shop-text code, found by byte pattern, with calls
; to small functions standing for the game's own. None of it does the game's work.
; Remake: nasm -f bin stubs/game.asm -o stubs/game.exe
bits 32
IMAGE_BASE equ 0x400000
CODE_RVA   equ 0x1000
DATA_RVA   equ 0x2000

section head start=0 vstart=0
    db 'MZ'
    times 0x3C-($-$$) db 0
    dd 0x100                        ; e_lfanew
    times 0x100-($-$$) db 0
    db 'PE', 0, 0
    dw 0x14C                        ; i386
    dw 2                            ; NumberOfSections
    dd 0, 0, 0
    dw 0xE0                         ; SizeOfOptionalHeader
    dw 0x102                        ; executable, 32-bit
    dw 0x10B                        ; PE32
    db 0, 0
    dd 0x1000, 0x200, 0             ; SizeOfCode, SizeOfInitializedData, SizeOfUninitializedData
    dd start - IMAGE_BASE           ; AddressOfEntryPoint
    dd CODE_RVA, DATA_RVA           ; BaseOfCode, BaseOfData
    dd IMAGE_BASE
    dd 0x1000, 0x200                ; SectionAlignment, FileAlignment
    dw 4, 0, 0, 0, 4, 0             ; OS, image and subsystem versions
    dd 0
    dd 0x3000                       ; SizeOfImage
    dd 0x400                        ; SizeOfHeaders
    dd 0
    dw 2, 0                         ; Subsystem GUI, DllCharacteristics
    dd 0x100000, 0x1000, 0x100000, 0x1000, 0
    dd 16                           ; NumberOfRvaAndSizes
    times 16 dd 0, 0
    ; the section table, at 0x1F8
    db '.text', 0, 0, 0
    dd 0x1000, CODE_RVA, 0x1000, 0x400, 0, 0, 0
    dd 0x60000020
    db '.data', 0, 0, 0
    dd 0x200, DATA_RVA, 0x200, 0x1400, 0, 0, 0
    dd 0xC0000040
    times 0x400-($-$$) db 0         ; room for the patcher's section entry

section code start=0x400 vstart=IMAGE_BASE+CODE_RVA
alloc_mem:            ret
local_alloc_def:      ret
free_mem:             ret
some_lib_func:        ret
init_string_data:     ret
font_width:           ret
init_planewidth_shop: ret
start:                ret

strlen:                             ; only its first instructions, which Form1 looks for
    mov ecx, [esp+4]
    test ecx, 3
    db 0x74, 0x24                   ; jz
    mov al, [ecx]
    add ecx, 1
    ret

align 16, db 0xCC
wrap:                               ; the first text-wrap routine
    push ebp
    db 0x8B, 0xEC                   ; mov ebp, esp
    mov eax, 0x8020
    call alloc_mem                  ; rel32 at +9
    mov eax, [wrap_state]
    times wrap+48-$ nop
    call local_alloc_def            ; +49
    times wrap+98-$ nop
    call free_mem                   ; +99
    times wrap+440-$ nop
    call some_lib_func              ; +441
    times wrap+588-$ nop
    call init_string_data           ; +589
    times wrap+623-$ nop
    mov eax, [default_char_index]   ; address at +624
    times wrap+647-$ nop
    call font_width                 ; +648
    pop ebp
    ret
    times wrap+1280-$ db 0xCC

wrap_double:                        ; the second, 1280 bytes after the first
    push ebp
    db 0x8B, 0xEC                   ; mov ebp, esp
    mov eax, 0x8034
    call alloc_mem
    mov eax, [wrap_state]
    times wrap_double+715-$ nop
    call init_planewidth_shop       ; +716
    pop ebp
    ret

align 16, db 0xCC
shop_text:
    mov eax, [shop_text_addr]       ; +1
    push eax
    push -1
    call some_lib_func
    mov ecx, [shop_text_addr]       ; +15
    add esp, 0x18
    test byte [shop_flags], 1
    mov [ebp-0x94], ecx
    times shop_text+148-$ nop
    lea ecx, [eax+eax*2]            ; 0x8D at +148, 0x40 at +150
    lea ecx, [ecx*4+0x13]           ; 0x13 at +154
    ret
    times 0x1000-($-$$) db 0xCC

section data start=0x1400 vstart=IMAGE_BASE+DATA_RVA
default_char_index: dd 0
wrap_state:         dd 0
shop_text_addr:     dd 0, 0
shop_flags:         dd 0
    times 0x200-($-$$) db 0
