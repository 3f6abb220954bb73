MODULE DataModule
    LOCAL VAR num counter := 5;
    TASK PERS tooldata gripper := [TRUE,[[0,0,100],[1,0,0,0]],[1,[0,0,50],[1,0,0,0],0,0,0]];

    PROC pick()
        VAR num step := 2;
    ENDPROC
ENDMODULE
